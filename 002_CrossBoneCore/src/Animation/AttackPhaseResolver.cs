/*
 * Resolves an attack clip's windup, strike and recovery shares and its hit time, all as fractions
 * of normalized clip time. When AttackPhases metadata is present, its three shares are scaled to
 * sum to 1. Otherwise the shares are inferred from phase fractions and a "hit" event. A null clip,
 * an unknown name or all-zero input falls back to defaults of 0.36/0.16/0.48 with the hit at 0.52.
 * FromExplicitMetadata is true only when metadata was present, even if that metadata then fell
 * back to the defaults.
 */
using CrossBone.Core.Models;

namespace CrossBone.Core.Animation;

public readonly record struct AttackPhaseResolution(
    float WindupFraction,
    float StrikeFraction,
    float RecoveryFraction,
    float HitFraction,
    bool FromExplicitMetadata);

/// <summary>
/// Resolves attack timing using the clip's first-class Windup/Strike/Recovery metadata.
/// Falls back to a migrated hit event, then the migrated 3-phase attack layout, then defaults.
/// The intended runtime path is to author these values directly on the attack clip.
/// </summary>
public static class AttackPhaseResolver
{
    private const float DefaultWindupFraction = 0.36f;
    private const float DefaultStrikeFraction = 0.16f;
    private const float DefaultRecoveryFraction = 0.48f;

    public static AttackPhaseResolution Resolve(ClipData? clip)
    {
        if (clip == null)
            return DefaultResolution(false);

        AttackPhaseMetadata? metadata = clip.AttackPhases;
        if (metadata != null)
            return Normalize(metadata, fromExplicit: true);

        return InferFromPhasesAndEvents(clip);
    }

    public static AttackPhaseResolution Resolve(CrossBoneProject project, string? clipName)
    {
        if (project?.Clips == null || string.IsNullOrWhiteSpace(clipName))
            return DefaultResolution(false);

        // Lookup is by exact key with no name resolution, so an unmatched name returns the
        // defaults.
        if (!project.Clips.TryGetValue(clipName, out ClipData? clip))
            return DefaultResolution(false);

        return Resolve(clip);
    }

    private static AttackPhaseResolution Normalize(AttackPhaseMetadata metadata, bool fromExplicit)
    {
        // Negative shares are clamped to zero before summing.
        float windup = MathF.Max(0f, metadata.WindupFraction);
        float strike = MathF.Max(0f, metadata.StrikeFraction);
        float recovery = MathF.Max(0f, metadata.RecoveryFraction);

        float total = windup + strike + recovery;
        if (total <= 0.0001f)
            return DefaultResolution(fromExplicit);

        // For example, 2, 1, 1 becomes 0.5, 0.25, 0.25.
        float invTotal = 1f / total;
        windup *= invTotal;
        strike *= invTotal;
        recovery *= invTotal;

        float hitFraction = metadata.HitFraction;
        // A hit time outside the open range (0, 1) is replaced by the end of the strike; in the
        // example above that is 0.75.
        if (hitFraction <= 0f || hitFraction >= 1f)
            hitFraction = windup + strike;

        hitFraction = System.Math.Clamp(hitFraction, 0f, 1f);

        return new AttackPhaseResolution(
            WindupFraction: windup,
            StrikeFraction: strike,
            RecoveryFraction: recovery,
            HitFraction: hitFraction,
            FromExplicitMetadata: fromExplicit);
    }

    private static AttackPhaseResolution InferFromPhasesAndEvents(ClipData clip)
    {
        float totalFraction = 0f;
        // A null phase list counts as empty, and null entries count as zero fraction.
        List<PhaseData> phases = clip.Phases ?? [];
        for (int i = 0; i < phases.Count; i++)
            totalFraction += MathF.Max(0f, phases[i]?.Fraction ?? 0f);

        float hitFractionRaw = 0f;
        // A "hit" event counts only when it lies strictly between 0 and 1.
        bool hasHitEvent = clip.Events != null &&
                           clip.Events.TryGetValue("hit", out hitFractionRaw) &&
                           hitFractionRaw > 0f &&
                           hitFractionRaw < 1f;

        float windup = 0f;
        float strike = 0f;
        float recovery = 0f;

        // Phases ending at or before the hit, with 0.001 slack, are windup, the first phase after
        // it is strike, and the rest are recovery. For example, fractions 0.3, 0.2, 0.5 with hit
        // 0.4 give windup 0.3, strike 0.2 and recovery 0.5; zero-fraction phases are skipped.
        if (hasHitEvent && totalFraction > 0.0001f)
        {
            float cursor = 0f;
            for (int i = 0; i < phases.Count; i++)
            {
                float fraction = MathF.Max(0f, phases[i]?.Fraction ?? 0f);
                if (fraction <= 0f)
                    continue;

                // Dividing by the total lets phase ends be compared with a 0..1 hit time even when
                // the fractions do not sum to 1.
                float endNormalized = (cursor + fraction) / totalFraction;
                if (endNormalized <= hitFractionRaw + 0.001f)
                {
                    windup += fraction;
                }
                else if (strike <= 0f)
                {
                    strike = fraction;
                }
                else
                {
                    recovery += fraction;
                }

                cursor += fraction;
            }
        }
        else
        {
            // Without a usable hit event, phase 0 is windup, phase 1 is strike and the rest is
            // recovery; absent phases take the defaults, so a single 0.4 phase gives windup 0.4
            // and strike 0.16.
            windup = phases.Count > 0 ? MathF.Max(0f, phases[0]?.Fraction ?? 0f) : DefaultWindupFraction;
            strike = phases.Count > 1 ? MathF.Max(0f, phases[1]?.Fraction ?? 0f) : DefaultStrikeFraction;

            for (int i = 2; i < phases.Count; i++)
                recovery += MathF.Max(0f, phases[i]?.Fraction ?? 0f);
        }

        // When nothing landed in recovery, it fills the remainder up to 1, at least 0.001; the
        // single-phase example gets 1 - 0.4 - 0.16 = 0.44.
        if (recovery <= 0f)
            recovery = MathF.Max(0.001f, 1f - windup - strike);

        float normalizedTotal = windup + strike + recovery;
        if (normalizedTotal <= 0.001f)
            return DefaultResolution(false);

        float normalize = 1f / normalizedTotal;
        windup *= normalize;
        strike *= normalize;
        recovery *= normalize;

        // The event's hit time is kept as authored, while the three shares are rescaled.
        float hitFraction = hasHitEvent
            ? System.Math.Clamp(hitFractionRaw, 0f, 1f)
            : windup + strike;

        return new AttackPhaseResolution(
            WindupFraction: windup,
            StrikeFraction: strike,
            RecoveryFraction: recovery,
            HitFraction: hitFraction,
            FromExplicitMetadata: false);
    }

    private static AttackPhaseResolution DefaultResolution(bool fromExplicit) =>
        new(
            WindupFraction: DefaultWindupFraction,
            StrikeFraction: DefaultStrikeFraction,
            RecoveryFraction: DefaultRecoveryFraction,
            HitFraction: DefaultWindupFraction + DefaultStrikeFraction,
            FromExplicitMetadata: fromExplicit);
}
