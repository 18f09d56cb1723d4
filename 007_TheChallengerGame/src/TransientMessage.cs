namespace TheChallenger.Game;

/// <summary>A short-lived message that reads as null once its lifetime has passed.</summary>
internal struct TransientMessage
{
    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromSeconds(5);

    private string? _text;
    private DateTime _expiresUtc;

    public readonly string? Value => _text is not null && DateTime.UtcNow < _expiresUtc ? _text : null;

    public void Set(string? text, TimeSpan? lifetime = null)
    {
        _text = text;
        // Clearing with null also resets the expiry, so Value reads null at once.
        _expiresUtc = text is not null ? DateTime.UtcNow + (lifetime ?? DefaultLifetime) : DateTime.MinValue;
    }
}
