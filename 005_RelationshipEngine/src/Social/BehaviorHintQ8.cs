namespace RelationshipEngine.Social;

/// <summary>
/// Compact 256-scale integer form of a relationship behavior hint.
/// </summary>
public readonly record struct BehaviorHintQ8(
    ushort Cooperation,
    ushort Protection,
    ushort Aggression,
    ushort Avoidance,
    ushort Confidence)
{
    /// <summary>Fixed-point unit. A value of 256 is exactly 1.0.</summary>
    public const ushort One = 256;

    /// <summary>
    /// Quantizes a normalized floating-point hint without changing the public hint API.
    /// </summary>
    public static BehaviorHintQ8 FromHint(RelationshipBehaviorHint hint)
    {
        return new BehaviorHintQ8(
            Quantize(hint.Cooperation),
            Quantize(hint.Protection),
            Quantize(hint.Aggression),
            Quantize(hint.Avoidance),
            Quantize(hint.Confidence));
    }

    /// <summary>Converts this compact form back to the public floating-point hint.</summary>
    public RelationshipBehaviorHint ToHint()
    {
        return new RelationshipBehaviorHint(
            Dequantize(Cooperation),
            Dequantize(Protection),
            Dequantize(Aggression),
            Dequantize(Avoidance),
            Dequantize(Confidence));
    }

    /// <summary>
    /// Rounds half up and saturates to [0,256].
    /// This intentionally uses explicit rounding rather than banker's rounding.
    /// </summary>
    public static ushort Quantize(float value)
    {
        // Non-finite input, including positive infinity, becomes 0 rather than saturating to 1.
        // NaN would otherwise pass through Math.Clamp unchanged.
        float normalized = Math.Clamp(float.IsFinite(value) ? value : 0f, 0f, 1f);
        // Adding 0.5 and truncating rounds half up for these non-negative values. For example,
        // 1/512 scales to 0.5 and is stored as 1, and 1.0 is stored as 256.
        return (ushort)Math.Clamp((int)(normalized * One + 0.5f), 0, One);
    }

    /// <summary>Restores a 0–1 value from the fixed 256 scale.</summary>
    public static float Dequantize(ushort value)
    {
        // The constructor accepts any ushort, so stored values above 256 read back as 1.0.
        return Math.Min(value, One) / (float)One;
    }
}
