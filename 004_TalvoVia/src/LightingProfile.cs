using System;
using System.Globalization;

namespace TalvoVia;

/// <summary>
/// Control panel for raytraced point lights and the lightmap compositor.
/// Fields marked <b>[estimate]</b> or <b>[placeholder]</b> are SFML, game-art
/// and performance heuristics. Tune them in code per project.
/// </summary>
public sealed record LightingProfile
{
    // ── WHERE —— lightmap rasteriser & ray gatherer ────────────────────────

    /// <summary>[estimate •] [heuristic: denser arcs shrink facet error — not SFML-specific]</summary>
    public int RaysPerLight { get; init; } = 320;

    /// <summary>[estimate •] [perf heuristic: fewer rays near walls reduces CPU without changing type]</summary>
    public bool AdaptiveRays { get; init; } = true;

    /// <summary>[estimate •] [heuristic: radial spokes larger than camera texel are invisible]</summary>
    public float RayArcStep { get; init; } = 11f;

    /// <summary>[estimate •] [perf heuristic: lower floor = faster but dimmer soft corners]</summary>
    public int MinRaysPerLight { get; init; } = 32;

    /// <summary>[misc] [editor guard: prevents runaway ray budgets on heavy levels]</summary>
    public int MaxLights { get; init; } = int.MaxValue;

    // ── HOW —— compositor format & glow ────────────────────────────────────

    /// <summary>[placeholder ◦] [heuristic: lower scale = faster bake, pixel-looking darkness]</summary>
    public float MapQualityScale { get; init; } = 1.0f;

    /// <summary>[estimate •] [art heuristic: aims for ~N lightmap texels across smallest dim]</summary>
    public bool AdaptiveMapScale { get; init; } = true;

    /// <summary>[estimate •] [perf heuristic: caps lightmap size before adaptive scale kicks in]</summary>
    public float TargetLightMapTexels { get; init; } = 1280f;

    /// <summary>[placeholder ◦] Darkness of unlit areas, 0 = none, 1 = black.</summary>
    public float AmbientDarkness { get; init; } = 0.58f;

    /// <summary>[placeholder ◦] [sfml: Texture::setSmooth on the map itself]</summary>
    public bool Smooth { get; init; } = true;

    /// <summary>[placeholder ◦] [art heuristic: fakes depth on the shadow edge without a true normal map]</summary>
    public float RimStrength { get; init; } = 0.55f;

    /// <summary>[placeholder ◦] [sfml: additive halo is a subtle second pass, not a shader]</summary>
    public bool GlowEnabled { get; init; } = true;

    /// <summary>[placeholder ◦] Strength of the glow pass, 0 to 2.</summary>
    public float GlowStrength { get; init; } = 1f;

    /// <summary>Raytrace rim only toward cells that actually block the ray.</summary>
    public bool GlowOcclusion { get; init; } = true;

    /// <summary>Brightness floor when the blocked face is fully dark.</summary>
    public float BlockedEdgeBrightness { get; init; } = 0.65f;

    /// <summary>[estimate •] Amplitude of the light pulse, 0 to 0.5.</summary>
    public float PulseAmount { get; init; } = 0.04f;

    /// <summary>[misc] [art heuristic: damps direct-facing boost on dark walls; 0 = off]</summary>
    public float LightBleed { get; init; } = 0f;

    /// <summary>Throws <see cref="ArgumentOutOfRangeException"/> for invalid fields.</summary>
    public void Validate()
    {
        // Bounds are inclusive, so 16 and 2048 are both valid.
        if (RaysPerLight is < 16 or > 2048)
            throw new ArgumentOutOfRangeException(nameof(RaysPerLight));
        // NaN fails every comparison, so the range pattern alone would let it through. The
        // IsFinite test must stay in front for each float field. Infinity would already fail the
        // range.
        if (!float.IsFinite(RayArcStep) || RayArcStep is < 0.5f or > 256f)
            throw new ArgumentOutOfRangeException(nameof(RayArcStep));
        if (MinRaysPerLight is < 8 or > 2048)
            throw new ArgumentOutOfRangeException(nameof(MinRaysPerLight));
        // This cross-field rule runs only after both ray counts passed their own ranges. With
        // RaysPerLight at its minimum of 16, MinRaysPerLight may only be 8 to 16. The defaults, 32
        // and 320, pass.
        if (MinRaysPerLight > RaysPerLight)
            throw new ArgumentOutOfRangeException(nameof(MinRaysPerLight),
                "MinRaysPerLight must not exceed RaysPerLight.");
        // There is only a lower bound, so the default of int.MaxValue passes.
        if (MaxLights < 1)
            throw new ArgumentOutOfRangeException(nameof(MaxLights));
        // Zero is rejected here, unlike the other float fields, which accept 0. Any value above 0
        // up to 2 passes.
        if (!float.IsFinite(MapQualityScale) || MapQualityScale is <= 0f or > 2f)
            throw new ArgumentOutOfRangeException(nameof(MapQualityScale));
        // This is checked even when AdaptiveMapScale is false. Bool fields are never checked.
        if (!float.IsFinite(TargetLightMapTexels) || TargetLightMapTexels is < 64f or > 8192f)
            throw new ArgumentOutOfRangeException(nameof(TargetLightMapTexels));
        if (!float.IsFinite(AmbientDarkness) || AmbientDarkness is < 0f or > 1f)
            throw new ArgumentOutOfRangeException(nameof(AmbientDarkness));
        if (!float.IsFinite(RimStrength) || RimStrength is < 0f or > 1f)
            throw new ArgumentOutOfRangeException(nameof(RimStrength));
        if (!float.IsFinite(GlowStrength) || GlowStrength is < 0f or > 2f)
            throw new ArgumentOutOfRangeException(nameof(GlowStrength));
        if (!float.IsFinite(BlockedEdgeBrightness) || BlockedEdgeBrightness is < 0f or > 1f)
            throw new ArgumentOutOfRangeException(nameof(BlockedEdgeBrightness));
        // The amplitude is capped at 0.5, so the default of 0.04 sits near the bottom of the
        // range.
        if (!float.IsFinite(PulseAmount) || PulseAmount is < 0f or > 0.5f)
            throw new ArgumentOutOfRangeException(nameof(PulseAmount));
        // Zero passes, and the field's own comment marks 0 as off.
        if (!float.IsFinite(LightBleed) || LightBleed is < 0f or > 1f)
            throw new ArgumentOutOfRangeException(nameof(LightBleed));
    }

    /// <summary>One-line tag describing the profile.</summary>
    public string Summary() =>
        string.Create(CultureInfo.InvariantCulture,
            $"rays≤{RaysPerLight}{(AdaptiveRays ? " (adaptive)" : "")} · " +
            $"map×{MapQualityScale:0.##} · dark {AmbientDarkness:0.##} · bleed {LightBleed:0.##}");
}
