/*
 * Turns gameplay state into a ClipChoice that pairs a family-specific clip name with a Lufulus
 * clip. An attack swing phase overrides everything else. Otherwise agents take a gait from
 * measured speed, or from AI state when there is none, and players take one from horizontal
 * velocity or jump. Speed-based gaits use hysteresis, so callers pass back the previous gait each
 * frame.
 */
using CombatCore.Animation;
using LufulusOnline.Shared.AI;
using LufulusOnline.Simulation.Combat;
using LufulusOnline.Simulation.Equipment;

namespace TheChallenger.Game.Animation;

/// <summary>Picks the Lufulus clip tags for gameplay animation buckets.</summary>
public static class UnitClipSelector
{
    public const string Idle = "idle";
    public const string Walk = "walk";
    public const string Run = "run";
    public const string Jump = "jump";
    public const string Death = "death";
    /// <summary>
    /// Entry thresholds from a standstill: 4.0 m/s starts running and 0.3 m/s starts walking.
    /// </summary>
    public const float RunSpeedMetresPerSecond = 4.0f;
    public const float MoveSpeedMetresPerSecond = 0.3f;
    /// <summary>
    /// Lower exit thresholds give hysteresis: a runner keeps running down to 2.4 m/s and a mover
    /// keeps walking down to 0.15 m/s, so jitter near a threshold does not flicker the gait.
    /// </summary>
    private const float RunExitSpeed = 2.4f;
    private const float MoveExitSpeed = 0.15f;
    /// <summary>
    /// Shared as the sword entry and as the fallback for families missing from Styles.
    /// </summary>
    private static readonly string[] SwordStyles = ["attack_sword_1", "attack_sword_2", "attack_sword_3"];

    /// <summary>Attack style clips per weapon family.</summary>
    private static readonly Dictionary<string, string[]> Styles =
        new(StringComparer.Ordinal)
        {
            [string.Empty] = ["attack_punch_1", "attack_punch_2"],
            ["sword"] = SwordStyles,
            ["dagger"] = ["attack_dagger_1", "attack_dagger_2"],
            ["greatsword"] = ["attack_greatsword_1", "attack_greatsword_2"],
            ["axe"] = ["attack_axe_1", "attack_axe_2"],
            ["mace"] = ["attack_mace_1", "attack_mace_2"],
            ["spear"] = ["attack_spear_1", "attack_spear_2"],
            ["staff"] = ["attack_staff_1"],
            ["bow"] = ["attack_bow_draw"],
            ["claw"] = ["attack_claw_1", "attack_claw_2"],
        };

    /// <summary>Death clips, varied per actor.</summary>
    public static IReadOnlyList<string> Deaths { get; } = ["death", "death_2", "death_3"];

    /// <summary>
    /// Preset clips AttackClipName returns outside any family style list; it returns the arcane
    /// ones only when the family is not staff.
    /// </summary>
    public static IReadOnlyList<string> PresetClips { get; } =
        ["attack_arcane_pulse", "attack_arcane_burst", "attack_guard_brace", "attack_throw"];

    public static ClipChoice SelectForAgent(
        AIState state, AttackPhase attackPhase, CombatAnimationPreset preset,
        string family, long swing, float? measuredSpeed, string? previousGait)
    {
        if (AttackTimeline.IsSwing(attackPhase))
            return AttackChoice(preset, family, swing);
        // Measured speed wins when present and applies hysteresis; without it, the AI state alone
        // picks the gait, with no hysteresis.
        string gait = measuredSpeed is { } speed
            ? GaitForSpeed(speed, previousGait)
            : GaitForState(state);
        return Locomotion(gait, family);
    }

    public static ClipChoice SelectForPlayer(
        float velocityX, float velocityZ, AttackPhase attackPhase,
        CombatAnimationPreset preset, string family, long swing,
        string? previousGait = null, bool airborne = false)
    {
        if (AttackTimeline.IsSwing(attackPhase))
            return AttackChoice(preset, family, swing);
        if (airborne)
        {
            // Airborne shows the jump clip but carries previousGait through, so after landing
            // GaitForSpeed still sees walk or run and applies the exit thresholds rather than the
            // entry ones.
            ClipChoice jump = Locomotion(Jump, family);
            jump.Gait = previousGait;
            return jump;
        }
        // Only horizontal speed counts; e.g. velocity (3, 4) gives 5 m/s, which is a run.
        float speed = MathF.Sqrt(velocityX * velocityX + velocityZ * velocityZ);
        return Locomotion(GaitForSpeed(speed, previousGait), family);
    }

    /// <summary>
    /// An empty family uses the bare gait with idle as the Lufulus clip; otherwise the gait gets a
    /// family suffix, e.g. run and sword give run_sword with run.
    /// </summary>
    public static ClipChoice Locomotion(string gait, string family) =>
        string.IsNullOrEmpty(family)
            ? new ClipChoice(gait, Idle, gait)
            : new ClipChoice(gait + "_" + family, gait, gait);

    /// <summary>
    /// Chasing or attacking runs, combat, leash and wander walk, and every other state idles.
    /// </summary>
    public static string GaitForState(AIState state) => state switch
    {
        AIState.Chase or AIState.Attacking => Run,
        AIState.Combat or AIState.Leash => Walk,
        AIState.Wander => Walk,
        _ => Idle,
    };

    public static string GaitForSpeed(float speed, string? previous)
    {
        // NaN or infinite speed becomes 0, which always yields idle.
        if (!float.IsFinite(speed))
            speed = 0;
        bool wasRunning = previous == Run;
        // E.g. at 3.0 m/s: a previous run stays run (3.0 >= 2.4), a previous walk stays walk
        // (below 4.0, above 0.15), and a previous idle starts walking (above 0.3).
        if (speed >= (wasRunning ? RunExitSpeed : RunSpeedMetresPerSecond))
            return Run;
        bool wasMoving = previous == Walk || previous == Run;
        return speed >= (wasMoving ? MoveExitSpeed : MoveSpeedMetresPerSecond)
            ? Walk : Idle;
    }

    /// <summary>Attack clip for the family together with its Lufulus clip.</summary>
    public static ClipChoice AttackChoice(
        CombatAnimationPreset preset, string family, long swing) =>
        new(AttackClipName(preset, family, swing), LufulusAttackClip(preset));

    /// <summary>Lufulus attack clip for each preset.</summary>
    public static string LufulusAttackClip(CombatAnimationPreset preset) => preset switch
    {
        CombatAnimationPreset.Channel or CombatAnimationPreset.ThreatenUnarmed => "attack_weapon_forward",
        CombatAnimationPreset.BowDraw => "attack_bow_draw",
        CombatAnimationPreset.Thrust => "attack_weapon_spear_forward",
        CombatAnimationPreset.Cleave => "attack_weapon_cleave",
        CombatAnimationPreset.GroundPlunge => "attack_weapon_plunge",
        CombatAnimationPreset.MagicPulse or CombatAnimationPreset.ShieldBash => "attack_arcane_pulse",
        CombatAnimationPreset.MagicBurst => "attack_arcane_burst",
        CombatAnimationPreset.Punch or CombatAnimationPreset.ThrowItem => "attack_unarmed_punch",
        _ => "attack_weapon_slash",
    };

    /// <summary>Death clip picked by actor id.</summary>
    public static ClipChoice DeathChoice(int actorId) =>
        new(Deaths[unchecked((int)((uint)actorId % (uint)Deaths.Count))], Death);

    /// <summary>
    /// Preset-only clips come first, then the sword family overrides cleave-like and thrust-like
    /// presets, and every remaining case picks a family style by swing count.
    /// </summary>
    public static string AttackClipName(CombatAnimationPreset preset, string family, long swing)
    {
        switch (preset)
        {
            case CombatAnimationPreset.MagicPulse:
                return family == "staff" ? "attack_staff_pulse" : "attack_arcane_pulse";
            case CombatAnimationPreset.MagicBurst:
                return family == "staff" ? "attack_staff_burst" : "attack_arcane_burst";
            case CombatAnimationPreset.ShieldBash:
                return "attack_guard_brace";
            case CombatAnimationPreset.ThrowItem:
                return "attack_throw";
            case CombatAnimationPreset.BowDraw:
                return "attack_bow_draw";
        }
        if (family == "sword")
        {
            switch (preset)
            {
                case CombatAnimationPreset.GroundPlunge:
                case CombatAnimationPreset.Cleave:
                    return "attack_sword_cleave";
                case CombatAnimationPreset.Channel:
                case CombatAnimationPreset.Thrust:
                case CombatAnimationPreset.ThreatenUnarmed:
                    return "attack_sword_thrust";
            }
        }
        // Style is 1-based, hence the -1; e.g. swing 5 over the three sword styles picks
        // attack_sword_2.
        var styles = SwingStyles(family);
        return styles[Style(swing, styles.Count) - 1];
    }

    /// <summary>Attack style clips of a family; unknown families use the sword styles.</summary>
    public static IReadOnlyList<string> SwingStyles(string family) =>
        Styles.TryGetValue(family, out string[]? styles) ? styles : SwordStyles;

    /// <summary>
    /// Every clip a family's attacks can name: its swing styles, plus thrust and cleave for sword
    /// or pulse and burst for staff.
    /// </summary>
    public static IReadOnlyList<string> AttackClips(string family) => family switch
    {
        "sword" => [.. SwordStyles, "attack_sword_thrust", "attack_sword_cleave"],
        "staff" => [.. SwingStyles(family), "attack_staff_pulse", "attack_staff_burst"],
        _ => SwingStyles(family),
    };

    /// <summary>
    /// Cycles swing through 1..count; the double modulo keeps zero and negative swings in range,
    /// e.g. with count 3, swing 0 gives 3 and swing 4 gives 1.
    /// </summary>
    public static int Style(long swing, int count) =>
        (int)(((swing - 1) % count + count) % count) + 1;
}
