namespace TalvoVia;

/// <summary>Pure mapping from a <see cref="LightingQuality"/> to concrete settings.</summary>
public static class LightingProfiles
{
    /// <summary>Fixed display order: cheapest first.</summary>
    public static readonly string[] Names = { "Performance", "Balanced", "High", "Ultra" };

    /// <summary>Resolve the concrete knobs for a tier.</summary>
    public static LightingProfile Resolve(LightingQuality quality) => quality switch
    {
        LightingQuality.Performance => new LightingProfile
        {
            RaysPerLight = 192,
            AdaptiveRays = true,
            RayArcStep = 22f,
            MinRaysPerLight = 24,
            MaxLights = 16,
            MapQualityScale = 0.5f,
            TargetLightMapTexels = 960f,
            AmbientDarkness = 0.48f,
            RimStrength = 0.35f,
            GlowStrength = 0.85f,
            BlockedEdgeBrightness = 0.72f,
            PulseAmount = 0.03f,
            LightBleed = 0f,
        },
        LightingQuality.Balanced => new LightingProfile
        {
            RaysPerLight = 384,
            AdaptiveRays = true,
            RayArcStep = 11f,
            MinRaysPerLight = 32,
            MaxLights = 32,
            MapQualityScale = 1f,
            TargetLightMapTexels = 1280f,
            AmbientDarkness = 0.58f,
            RimStrength = 0.55f,
            GlowStrength = 1f,
            BlockedEdgeBrightness = 0.65f,
            PulseAmount = 0.04f,
            LightBleed = 0f,
        },
        LightingQuality.High => new LightingProfile
        {
            RaysPerLight = 512,
            AdaptiveRays = true,
            RayArcStep = 7.3f,
            MinRaysPerLight = 48,
            MaxLights = 48,
            MapQualityScale = 1f,
            TargetLightMapTexels = 1600f,
            AmbientDarkness = 0.62f,
            RimStrength = 0.65f,
            GlowStrength = 1.1f,
            BlockedEdgeBrightness = 0.58f,
            PulseAmount = 0.04f,
            LightBleed = 0f,
        },
        LightingQuality.Ultra => new LightingProfile
        {
            RaysPerLight = 1024,
            AdaptiveRays = true,
            RayArcStep = 4.5f,
            MinRaysPerLight = 64,
            MaxLights = 64,
            MapQualityScale = 1.5f,
            TargetLightMapTexels = 2048f,
            AmbientDarkness = 0.66f,
            RimStrength = 0.75f,
            GlowStrength = 1.2f,
            BlockedEdgeBrightness = 0.5f,
            PulseAmount = 0.05f,
            LightBleed = 0f,
        },
        _ => throw new ArgumentOutOfRangeException(nameof(quality), quality, "Unknown lighting quality tier."),
    };

    /// <summary>Parse a quality token to a tier (case-insensitive).</summary>
    public static LightingQuality ParseQuality(string name) =>
        (name ?? throw new ArgumentNullException(nameof(name))).Trim().ToLowerInvariant() switch
        {
            "performance" or "low" => LightingQuality.Performance,
            "balanced" or "medium" => LightingQuality.Balanced,
            "high" => LightingQuality.High,
            "ultra" => LightingQuality.Ultra,
            _ => throw new ArgumentException($"Unknown lighting quality: {name}", nameof(name)),
        };

    /// <summary>One-line highlight per tier.</summary>
    public static string BlurbFor(LightingQuality quality) => quality switch
    {
        LightingQuality.Performance => "Cheapest — fewest rays, half-res light map. Low-end hardware or dense scenes.",
        LightingQuality.Balanced => "Default look and cost; matches the classic lighting layer.",
        LightingQuality.High => "Crisper shadows and richer glow at a moderate extra cost.",
        LightingQuality.Ultra => "Richest — dense rays and a super-sampled light map. Showcase and capture.",
        _ => throw new ArgumentOutOfRangeException(nameof(quality), quality, "Unknown lighting quality tier."),
    };
}
