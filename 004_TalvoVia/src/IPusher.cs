namespace TalvoVia;

/// <summary>
/// Capability marker: this machine wants to be pushed by collision.
/// </summary>
public interface IPusher
{
    /// <summary>Collision hard-ness; higher pushes the other body away more.</summary>
    uint Weight { get; }
}
