using LufulusOnline.Simulation.Combat;

namespace TheChallenger.Game.Animation;

/// <summary>
/// Reads a swing off the snapshot's attack phase: which stage it is in, how far through, and where that
/// falls on an authored attack clip.
/// </summary>
public static class AttackTimeline
{
    /// <summary>Every phase but idle belongs to a swing.</summary>
    public static bool IsSwing(AttackPhase phase) => phase != AttackPhase.Idle;

    public static SwingStage StageOf(AttackPhase phase) => phase switch
    {
        AttackPhase.AttackWindup or AttackPhase.StrikeWindup => SwingStage.Windup,
        AttackPhase.Strike => SwingStage.Strike,
        _ => SwingStage.Recovery,
    };

    /// <summary>
    /// A fresh swing: a swing seen after none, or a windup that is new (entered from another stage, or
    /// restarted at another tick).
    /// </summary>
    public static bool IsNewSwing(AttackPhase previous, int previousStartTick, AttackPhase current, int startTick)
    {
        if (!IsSwing(current))
            return false;
        if (!IsSwing(previous))
            return true;
        return StageOf(current) == SwingStage.Windup
            && (StageOf(previous) != SwingStage.Windup || startTick != previousStartTick);
    }

    /// <summary>
    /// Progress (0..1) through a phase at the drawn moment: the display sits <paramref name="alpha"/> of the
    /// way from the previous snapshot's tick to <paramref name="tick"/>. A phase of no length reads as done.
    /// </summary>
    public static float PhaseProgress(int tick, float alpha, int phaseStartTick, int phaseTicks, int? previousTick)
    {
        if (phaseTicks <= 0)
            return 1f;
        float a = float.IsFinite(alpha) ? Math.Clamp(alpha, 0f, 1f) : 1f;
        float shown = previousTick is int before && before < tick ? before + (tick - before) * a : tick;
        return Math.Clamp((shown - phaseStartTick) / phaseTicks, 0f, 1f);
    }

    /// <summary>The length in ticks of the stage the phase belongs to.</summary>
    public static int PhaseTicks(AttackPhase phase, int windupTicks, int strikeTicks, int recoveryTicks)
        => !IsSwing(phase) ? 0 : StageOf(phase) switch
        {
            SwingStage.Windup => windupTicks,
            SwingStage.Strike => strikeTicks,
            _ => recoveryTicks,
        };

    /// <summary>Progress (0..1) through the whole swing, weighting each stage by its ticks.</summary>
    public static float SwingProgress(SwingStage stage, float progress, int windupTicks, int strikeTicks, int recoveryTicks)
    {
        float w = Math.Max(0, windupTicks), s = Math.Max(0, strikeTicks), r = Math.Max(0, recoveryTicks);
        return Position(stage, progress, w, s, r);
    }

    /// <summary>
    /// Where a stage's progress falls on an attack clip split into windup, strike and recovery fractions:
    /// the start of the stage's share plus its progress through it, as a fraction (0..1) of the clip.
    /// </summary>
    public static float ClipPosition(SwingStage stage, float progress, float windupFraction, float strikeFraction, float recoveryFraction)
        => Position(stage, progress, MathF.Max(0f, windupFraction), MathF.Max(0f, strikeFraction), MathF.Max(0f, recoveryFraction));

    private static float Position(SwingStage stage, float progress, float windup, float strike, float recovery)
    {
        float p = float.IsFinite(progress) ? Math.Clamp(progress, 0f, 1f) : 0f;
        float total = windup + strike + recovery;
        // With no lengths at all each stage takes an even third.
        if (total <= 0f)
            (windup, strike, recovery, total) = (1f, 1f, 1f, 3f);
        float at = stage switch
        {
            SwingStage.Windup => p * windup,
            SwingStage.Strike => windup + p * strike,
            _ => windup + strike + p * recovery,
        };
        return Math.Clamp(at / total, 0f, 1f);
    }
}
