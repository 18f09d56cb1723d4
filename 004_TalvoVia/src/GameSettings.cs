using SFML.Graphics;

namespace TalvoVia;

/// <summary>
/// How a <see cref="Game"/> opens its window and runs. Unset values take the engine default,
/// read through the <c>Effective*</c> properties.
/// </summary>
public sealed class GameSettings
{
    public string? Title { get; init; }
    /// <summary>Folder of the game's assets; relative paths resolve beside the executable.</summary>
    public string AssetsRoot { get; init; } = ".Resources";
    /// <summary>Headless simulation: <see cref="Game.Run"/> refuses it (no window, no graphics).</summary>
    public bool IsHeadless { get; init; }
    /// <summary>Reload the scene data when its JSON files change.</summary>
    public bool WatchSceneData { get; init; }
    public uint? Width { get; init; }
    public uint? Height { get; init; }
    public bool? Fullscreen { get; init; }
    public bool? Resizable { get; init; }
    public uint? MinimumWidth { get; init; }
    public uint? MinimumHeight { get; init; }
    public bool? VSync { get; init; }
    public uint? AntialiasingLevel { get; init; }
    public int? StepsPerSecond { get; init; }
    public float? UiLogicalWidth { get; init; }
    public float? UiLogicalHeight { get; init; }
    public UiScaleMode? UiScaleMode { get; init; }
    /// <summary>Broadphase grid cell size; zero or less scans every collider.</summary>
    public float? CollisionCellSize { get; init; }
    public Color? BackgroundColor { get; init; }
    public LightingQuality? LightingQuality { get; init; }
    public float? LightingQualityScale { get; init; }
    public SimulationSettings? Simulation { get; init; }
    public CollisionSettings? Collision { get; init; }
    public DiagnosticsSettings? Diagnostics { get; init; }

    public string EffectiveTitle => string.IsNullOrWhiteSpace(Title) ? "TalvoVia" : Title;
    public uint EffectiveWidth => Width ?? 1280;
    public uint EffectiveHeight => Height ?? 720;
    public bool EffectiveFullscreen => Fullscreen ?? false;
    public bool EffectiveResizable => Resizable ?? true;
    public uint EffectiveMinimumWidth => MinimumWidth ?? 320;
    public uint EffectiveMinimumHeight => MinimumHeight ?? 180;
    public bool EffectiveVSync => VSync ?? true;
    public uint EffectiveAntialiasingLevel => AntialiasingLevel ?? 0;
    public int EffectiveStepsPerSecond => StepsPerSecond ?? 60;
    public float EffectiveUiLogicalWidth => UiLogicalWidth ?? 1280f;
    public float EffectiveUiLogicalHeight => UiLogicalHeight ?? 720f;
    public UiScaleMode EffectiveUiScaleMode => UiScaleMode ?? TalvoVia.UiScaleMode.Expand;
    public float EffectiveCollisionCellSize => CollisionCellSize ?? 128f;
    public Color EffectiveBackgroundColor => BackgroundColor ?? new Color(0, 0, 0);
    public LightingQuality? EffectiveLightingQuality => LightingQuality;
    public float EffectiveLightingQualityScale => LightingQualityScale ?? 1f;

    /// <summary>Throws <see cref="ArgumentException"/> naming the first value out of range.</summary>
    public void Validate()
    {
        Check(!string.IsNullOrWhiteSpace(AssetsRoot), nameof(AssetsRoot), "must name a folder");
        Check(EffectiveWidth > 0 && EffectiveHeight > 0, nameof(Width), "window sides must be positive");
        Check(EffectiveStepsPerSecond is > 0 and <= 1000, nameof(StepsPerSecond), "must be 1..1000");
        Check(EffectiveUiLogicalWidth > 0 && EffectiveUiLogicalHeight > 0, nameof(UiLogicalWidth), "GUI canvas sides must be positive");
        Check(float.IsFinite(EffectiveLightingQualityScale) && EffectiveLightingQualityScale > 0, nameof(LightingQualityScale), "must be positive");
        Check(Simulation is null || Simulation.MaximumCatchUpSteps >= 1, "Simulation.MaximumCatchUpSteps", "must be at least 1");
        Check(Collision is null || Collision.MaximumContactsPerStep >= 0, "Collision.MaximumContactsPerStep", "must not be negative");
        Check(Diagnostics is null || Diagnostics.MaximumBufferedLogEntries >= 1, "Diagnostics.MaximumBufferedLogEntries", "must be at least 1");
    }

    private static void Check(bool valid, string name, string rule)
    {
        if (!valid)
        {
            throw new ArgumentException($"GameSettings.{name} {rule}.", name);
        }
    }
}

public sealed class SimulationSettings
{
    /// <summary>Fixed steps one frame may run to catch up after a stall.</summary>
    public int MaximumCatchUpSteps { get; init; } = 5;
}

public sealed class CollisionSettings
{
    /// <summary>Collision callbacks allowed per step; further ones are dropped with a warning.</summary>
    public int MaximumContactsPerStep { get; init; } = 10_000;
}

public sealed class DiagnosticsSettings
{
    /// <summary>Log lines kept for the Studio bridge.</summary>
    public int MaximumBufferedLogEntries { get; init; } = 200;
}
