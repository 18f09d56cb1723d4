/*
 * Holds shared spacing and colours for screens, the button descriptor they draw, and text helpers.
 * Crisp rasterizes a label at its scaled size, then scales it back down so the text stays sharp.
 * Wrap and Ellipsize both set a measuring label's text repeatedly and read its bounds width. That
 * label's font and size must therefore match the label that draws the result.
 */
using TalvoVia;
using SFML.Graphics;
using SFML.System;

namespace TheChallenger.Game;

/// <summary>Shared layout metrics and colours for text-first game screens.</summary>
internal static class UiTheme
{
    internal const float Margin = 24f, Gap = 12f;
    internal static readonly Color Background = new(9, 12, 18);
    internal static readonly Color Surface = new(14, 19, 28, 238);
    internal static readonly Color SurfaceRaised = new(22, 30, 44, 244);
    internal static readonly Color Outline = new(58, 74, 98, 220);
    internal static readonly Color Text = new(234, 240, 248);
    internal static readonly Color TextMuted = new(146, 160, 182);
    internal static readonly Color TextDisabled = new(92, 104, 124);
    internal static readonly Color Accent = new(74, 211, 190);
    internal static readonly Color Attention = new(255, 192, 96);
    internal static readonly Color Invalid = new(255, 92, 104);
    internal static readonly Color Success = new(110, 231, 160);
    internal static readonly Color ButtonFill = new(24, 33, 48, 246);
    internal static readonly Color ButtonHover = new(34, 48, 70, 250);
    internal static readonly Color ButtonPrimary = new(22, 54, 50, 248);
    internal static readonly Color ButtonPrimaryHover = new(28, 70, 64, 250);
    internal static readonly Color ButtonDisabled = new(14, 19, 28, 220);
}

internal static class UiText
{
    internal static void Crisp(TextLabel label, uint logicalSize, float uiScale)
    {
        // Logical size 17 at UI scale 1.5 gives raster size 26 and scale about 0.654, keeping the
        // drawn size near 17. Scales below 1 are treated as 1.
        var rasterSize = Math.Max(1u, (uint)MathF.Ceiling(logicalSize * Math.Max(1f, uiScale)));
        var logicalScale = logicalSize / (float)rasterSize;
        label.CharacterSize = rasterSize;
        label.Scale = new Vector2f(logicalScale, logicalScale);
    }

    internal static string Wrap(TextLabel measure, string text, float maxWidth)
    {
        // Null or empty text, or a non-positive width, is returned unchanged.
        if (string.IsNullOrEmpty(text) || maxWidth <= 0f) return text;
        var lines = new List<string>();
        foreach (var paragraph in text.Replace("\r", string.Empty).Split('\n'))
        {
            var line = string.Empty;
            foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = line.Length == 0 ? word : line + " " + word;
                measure.Value = candidate;
                // A word wider than maxWidth on its own still gets a line to itself, because a
                // break only happens when the line already holds text.
                if (line.Length > 0 && measure.GlobalBounds.Width > maxWidth)
                {
                    lines.Add(line);
                    line = word;
                }
                else line = candidate;
            }
            lines.Add(line);
        }
        return string.Join('\n', lines);
    }

    /// <summary>Single-line defence against unbounded server text overflowing its container.</summary>
    internal static string Ellipsize(TextLabel measure, string text, float maxWidth)
    {
        measure.Value = text;
        if (string.IsNullOrEmpty(text) || measure.GlobalBounds.Width <= maxWidth) return text;
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Drops whole words from the end until the shortened text plus an ellipsis fits. Trailing
        // commas, colons and semicolons are trimmed before the ellipsis is added.
        for (var count = words.Length - 1; count > 0; count--)
        {
            var candidate = string.Join(' ', words, 0, count).TrimEnd(',', ':', ';') + "…";
            measure.Value = candidate;
            if (measure.GlobalBounds.Width <= maxWidth) return candidate;
        }
        // Reached when the text has a single word, or when even the first word plus an ellipsis is
        // too wide.
        return "…";
    }
}

internal sealed class UiButton
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    public string? SubLabel { get; init; }
    public string? KeyCap { get; init; }
    public string? DisabledReason { get; init; }
    public bool Primary { get; init; }
    public bool Selected { get; init; }
    /// <summary>
    /// A button counts as enabled exactly when it carries no disabled reason.
    /// </summary>
    public bool Enabled => DisabledReason is null;
}
