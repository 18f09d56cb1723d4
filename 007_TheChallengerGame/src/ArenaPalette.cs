using System.Globalization;
using SFML.Graphics;
using TheChallenger.Contracts;

namespace TheChallenger.Game;

/// <summary>A level's colours (floor, grid, accent, shade) parsed from its hex palette.</summary>
public readonly record struct ArenaPalette(Color Ground, Color Grid, Color Accent, Color Shade)
{
    public static ArenaPalette From(LevelPalette palette) =>
        new(Parse(palette.Ground), Parse(palette.Grid), Parse(palette.Accent), Parse(palette.Shade));

    /// <summary>"#rrggbb" or "#rrggbbaa"; anything else is a neutral grey.</summary>
    public static Color Parse(string? hex)
    {
        var digits = hex?.TrimStart('#') ?? "";
        if ((digits.Length != 6 && digits.Length != 8)
            || !uint.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            return new Color(128, 128, 128);
        if (digits.Length == 6) value = (value << 8) | 0xFF;
        return new Color((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
    }

    /// <summary>Moves the colour the given fraction (0..1) toward white; alpha is kept.</summary>
    public static Color Lighten(Color color, float amount)
    {
        var t = Math.Clamp(amount, 0f, 1f);
        return new Color(Mix(color.R, 255, t), Mix(color.G, 255, t), Mix(color.B, 255, t), color.A);
    }

    /// <summary>Moves the colour the given fraction (0..1) toward black; alpha is kept.</summary>
    public static Color Darken(Color color, float amount)
    {
        var t = Math.Clamp(amount, 0f, 1f);
        return new Color(Mix(color.R, 0, t), Mix(color.G, 0, t), Mix(color.B, 0, t), color.A);
    }

    public static Color WithAlpha(Color color, byte alpha) => new(color.R, color.G, color.B, alpha);

    private static byte Mix(byte from, byte to, float t) => (byte)MathF.Round(from + (to - from) * t);
}
