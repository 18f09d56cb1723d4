using System;
using SFML.Graphics;

namespace TalvoVia;

/// <summary>Maps the engine's closed blend enum onto SFML's type in one internal place.</summary>
internal static class BlendPresets
{
    /// <summary>
    /// Translates a preset. <c>BlendPreset.None</c> becomes SFML's raw <c>BlendMode.None</c>
    /// ("overwrite pixels").
    /// </summary>
    public static BlendMode ToBlendMode(BlendPreset preset) => preset switch
    {
        BlendPreset.Alpha => BlendMode.Alpha,
        BlendPreset.Add => BlendMode.Add,
        BlendPreset.Multiply => BlendMode.Multiply,
        BlendPreset.None => BlendMode.None,
        _ => throw new ArgumentOutOfRangeException(nameof(preset), preset, "Unknown blend preset."),
    };
}
