/*
 * Pins down the single rules behind the combat library's results, one group per test: how status
 * effects stack, expire and block; how periodic pulses are set up; how effect kinds fall into
 * categories; which resistances are fixed; how mastery maps to ranks and to level scaling; where
 * the AI capsule and the radial, trapezoid and wedge melee shapes stop hitting; and how shape
 * scaling, tuning validation and the status byte form behave. Two helpers build the inputs: Effect
 * makes one instance, with 30 ticks unless told otherwise and a chosen stack count, and With
 * places instances into a fresh component.
 */
using System.Numerics;
using CombatCore.Damage;
using CombatCore.Geometry;
using CombatCore.Skills;
using CombatCore.Stats;
using CombatCore.Status;

namespace CombatCore.Specs;

/// <summary>The rules the jobs rest on, grouped.</summary>
public class RuleTests
{
    /// <summary>
    /// Places the effects in slots 0, 1, 2 and on, in argument order. Tests that read Effect0 rely
    /// on the first effect landing in slot 0.
    /// </summary>
    private static StatusEffectComponent With(params StatusEffectInstance[] effects)
    {
        var status = StatusEffectComponent.Create();
        for (int i = 0; i < effects.Length; i++)
            status.SetEffect(i, effects[i]);
        return status;
    }

    /// <summary>
    /// StackCount is overwritten after Create, so the stacks argument replaces whatever Create set,
    /// including 0 or values too big for one byte.
    /// </summary>
    private static StatusEffectInstance Effect(StatusEffectType type, float magnitude, int stacks = 1, int ticks = 30)
    {
        var effect = StatusEffectInstance.Create(type, 1, ticks, magnitude);
        effect.StackCount = stacks;
        return effect;
    }

    /// <summary>
    /// Worked values: two slows of 0.2 give 0.2 × 0.2 = 0.04, which is floored to 0.1. A 0.35 boost
    /// at 2 stacks gives 1 + 0.35 × 2 = 1.7. A 0.4 reduction at 3 stacks would be 1.2, so it is
    /// clamped and 0 damage is taken.
    /// </summary>
    [Fact]
    public void Stacking_combines_slots_and_stack_counts_per_effect_kind()
    {
        // Slows multiply across slots and the result is floored at 10 % speed.
        Assert.Equal(0.1f, With(Effect(StatusEffectType.Slow, 0.2f), Effect(StatusEffectType.Slow, 0.2f)).GetSpeedMultiplier());
        // Damage boost scales linearly with its stack count; negative boosts count as none.
        Assert.Equal(1.7f, With(Effect(StatusEffectType.DamageBoost, 0.35f, stacks: 2)).GetDamageDealtMultiplier(), 5);
        // −0.5 with 0 stacks is expected to give no boost at all (1), not a penalty.
        Assert.Equal(1f, With(Effect(StatusEffectType.DamageBoost, -0.5f, stacks: 0)).GetDamageDealtMultiplier());
        // Reduction stacks clamp to full immunity; separate slots multiply.
        Assert.Equal(0f, With(Effect(StatusEffectType.DamageReduction, 0.4f, stacks: 3)).GetDamageTakenMultiplier());
        // Two separate 0.5 reductions leave 0.5 × 0.5 = 0.25 of the damage taken.
        Assert.Equal(0.25f, With(Effect(StatusEffectType.DamageReduction, 0.5f), Effect(StatusEffectType.DamageReduction, 0.5f)).GetDamageTakenMultiplier());
        // A NaN magnitude must leave the multiplier at 1 rather than carrying NaN into damage.
        Assert.Equal(1f, With(Effect(StatusEffectType.DamageReduction, float.NaN)).GetDamageTakenMultiplier());
        // An effect with no ticks left does nothing.
        var expired = With(Effect(StatusEffectType.Haste, 1f, ticks: 0), Effect(StatusEffectType.DamageBoost, 1f, ticks: 0));
        // Both effects were created with 0 ticks, so neither changes speed or damage, and
        // HasEffect ignores them too.
        Assert.Equal(1f, expired.GetSpeedMultiplier());
        Assert.Equal(1f, expired.GetDamageDealtMultiplier());
        Assert.False(expired.HasEffect(StatusEffectType.Haste));
    }

    [Fact]
    public void Periodic_pulses_split_the_duration_and_have_one_off_value()
    {
        // 10 ticks with 3 pulses gives a first countdown of 4, which is 10 / 3 rounded up.
        var pulsed = StatusEffectInstance.Create(StatusEffectType.Poison, 1, 10, 1f, 5, DamageScalingMode.None, 1f, periodicPulsesRemaining: 3);
        Assert.Equal(4, pulsed.PeriodicPulseCountdownTicks);
        // A negative pulse count is stored as −1, and the countdown passed in (9 here) is then
        // dropped to 0.
        var none = StatusEffectInstance.Create(StatusEffectType.Poison, 1, 10, 1f, 5, DamageScalingMode.None, 1f, periodicPulsesRemaining: -7, periodicPulseCountdownTicks: 9);
        Assert.Equal(-1, none.PeriodicPulsesRemaining);
        Assert.Equal(0, none.PeriodicPulseCountdownTicks);
        // Empty is an inactive instance with no stacks.
        Assert.Equal(0, StatusEffectInstance.Empty.StackCount);
        Assert.False(StatusEffectInstance.Empty.IsActive);
    }

    /// <summary>
    /// Stun blocks both movement and attack, Root blocks only movement, and Slow blocks neither. A
    /// Stun with 0 ticks is inactive and blocks nothing.
    /// </summary>
    [Theory]
    [InlineData(StatusEffectType.Stun, 30, true, true)]
    [InlineData(StatusEffectType.Root, 30, true, false)]
    [InlineData(StatusEffectType.Slow, 30, false, false)]
    [InlineData(StatusEffectType.Stun, 0, false, false)]
    public void Blocking_follows_the_effect_kind_while_active(StatusEffectType type, int ticks, bool movement, bool attack)
    {
        var status = With(Effect(type, 0.5f, ticks: ticks));
        Assert.Equal(movement, status.IsMovementBlocked());
        Assert.Equal(attack, status.IsAttackBlocked());
    }

    [Fact]
    public void Categories_split_on_the_enum_order()
    {
        // Buff and debuff tests go by position in the StatusEffectType enum, so reordering or
        // inserting members can move a kind from one group to the other. None belongs to neither
        // group.
        Assert.True(StatusEffectType.Vulnerable.IsDebuff());
        Assert.False(StatusEffectType.Vulnerable.IsBuff());
        Assert.True(StatusEffectType.Shield.IsBuff());
        Assert.False(StatusEffectType.None.IsDebuff() || StatusEffectType.None.IsBuff());
        Assert.True(StatusEffectType.Burn.IsDamageOverTime() && StatusEffectType.Poison.IsDamageOverTime());
        Assert.False(StatusEffectType.Regen.IsDamageOverTime());
    }

    [Fact]
    public void Physical_resistance_is_defense_and_true_damage_is_never_resisted()
    {
        var stats = CombatStatsComponent.Default;
        // Both setters get an out-of-range 99 on purpose. Physical must still report Defense and
        // True must still report 0, whatever was set.
        stats.SetResistance(DamageType.Physical, 99f);
        stats.SetResistance(DamageType.True, 99f);
        Assert.Equal(CombatStatsComponent.Default.Defense, stats.GetResistance(DamageType.Physical));
        Assert.Equal(0f, stats.GetResistance(DamageType.True));
    }

    [Theory]
    [InlineData(-5, 1)]
    [InlineData(19, 1)]
    [InlineData(20, 2)]
    [InlineData(59, 2)]
    [InlineData(60, 3)]
    [InlineData(99, 3)]
    [InlineData(150, 4)]
    public void Mastery_thresholds_give_ranks(int mastery, int rank)
    {
        // Setting MasteryPoints keeps it within 0 to 100, as the InRange line checks, so −5 still
        // gives rank 1 and 150 gives rank 4. The thresholds shown are 20 for rank 2 and 60 for
        // rank 3.
        var state = new SkillRuntimeState { MasteryPoints = mastery };
        Assert.Equal(rank, state.Level);
        Assert.InRange(state.MasteryPoints, 0, 100);
    }

    [Fact]
    public void Level_scaling_clamps_levels_and_follows_the_profile()
    {
        // Levels past the top are clamped, so level 9 gives 1.80 Offensive power against 1.45 at
        // level 3. Level 0 Sustain gives 1.00, Fixed gives 1, and Utility area and Offensive
        // duration stay at 1 even at level 4.
        Assert.Equal(1.80f, SkillLevelScaling.Power(SkillLevelProfile.Offensive, 9));
        Assert.Equal(1.00f, SkillLevelScaling.Power(SkillLevelProfile.Sustain, 0));
        Assert.Equal(1f, SkillLevelScaling.Power(SkillLevelProfile.Fixed, 4));
        Assert.Equal(1.50f, SkillLevelScaling.Power(SkillLevelProfile.Sustain, 4));
        Assert.Equal(1f, SkillLevelScaling.Area(SkillLevelProfile.Utility, 4));
        Assert.Equal(1f, SkillLevelScaling.Duration(SkillLevelProfile.Offensive, 4));
        // From a mastery of 20 (the rank-2 start) the next threshold is 60. An argument of 7
        // returns 100, the cap that mastery is held to.
        Assert.Equal(60, SkillProgressionCurve.GetNextRankThreshold(20));
        Assert.Equal(100, SkillProgressionCurve.GetMasteryThreshold(7));
    }

    [Fact]
    public void Ai_capsule_forward_reach_is_the_exact_edge_and_length_is_clamped()
    {
        var forward = new Vector2(0f, 1f);
        // 2.678 is where the capsule ends along the facing line for length 1.5 and width 0.5. The
        // points 0.01 either side of it must fall in and out.
        float reach = MeleeGeometry.ResolveAiMeleeForwardReach(1.5f, 0.5f);
        Assert.Equal(2.678f, reach, 3);
        Assert.True(MeleeGeometry.IsTargetInAiMeleeCapsule(Vector2.Zero, forward, new Vector2(0f, reach - 0.01f), 1.5f, 0.5f));
        Assert.False(MeleeGeometry.IsTargetInAiMeleeCapsule(Vector2.Zero, forward, new Vector2(0f, reach + 0.01f), 1.5f, 0.5f));
        // The radial bound ignores the lateral shift, so it lies past the forward edge.
        Assert.True(MeleeGeometry.ResolveAiMeleeReach(1.5f, 0.5f) > reach + 0.01f);
        // A length of 0.2 comes back as 1.1 and a length of 5 as 1.85; these are the clamped
        // values the test name refers to.
        Assert.Equal(1.1f, MeleeGeometry.ResolveAiMeleeLength(0.2f));
        Assert.Equal(1.85f, MeleeGeometry.ResolveAiMeleeLength(5f));
    }

    [Fact]
    public void Radial_reach_edge_includes_the_tolerance_only_when_tuned()
    {
        // The radial variant of the baseline has an untuned MaxReach of 3.525. The hit tests
        // straddle the reach taken with MeleeTuning.Default instead.
        var radial = MeleeWeaponShape.Baseline with { Kind = MeleeShapeKind.Radial };
        float reach = radial.MaxReach(0.5f, MeleeTuning.Default);
        Assert.Equal(3.525f, radial.MaxReach(0.5f), 4);
        // The attacker faces −Y while the targets sit at +Y, so the radial shape hits behind the
        // attacker and only distance decides.
        var back = new Vector2(0f, -1f);
        Assert.True(MeleeGeometry.Hits(Vector2.Zero, back, new Vector2(0f, reach - 0.01f), 0.5f, radial));
        Assert.False(MeleeGeometry.Hits(Vector2.Zero, back, new Vector2(0f, reach + 0.01f), 0.5f, radial));
        // Under MeleeTuning.Strict, a point at 3.6 (a little past the untuned 3.525) misses.
        Assert.False(MeleeGeometry.Hits(Vector2.Zero, back, new Vector2(0f, 3.6f), 0.5f, radial, MeleeTuning.Strict));
    }

    [Fact]
    public void Trapezoid_has_a_flat_far_cap_and_widens_away_from_the_attacker()
    {
        var trapezoid = MeleeWeaponShape.Baseline with { Kind = MeleeShapeKind.Trapezoid };
        var forward = new Vector2(0f, 1f);
        // Origin (-0.25, 0.5) after offset and lateral shift; padding 0.025 at radius 0.
        Assert.True(MeleeGeometry.Hits(Vector2.Zero, forward, new Vector2(0.2f, 2.77f), 0f, trapezoid));
        // With the origin at y 0.5, the far edge lies near 2.775: the 2.75 segment end plus the
        // 0.025 padding. So 2.77 hits even 0.45 to the side of the origin's x, while 2.78 on the
        // origin's own x misses, which makes the cap flat.
        Assert.False(MeleeGeometry.Hits(Vector2.Zero, forward, new Vector2(-0.25f, 2.78f), 0f, trapezoid));
        // At the same x of 0.15, which is 0.4 to the side, the point level with the origin misses
        // but the point near the far end hits. The shape is narrow at the attacker and wide at the
        // cap.
        Assert.False(MeleeGeometry.Hits(Vector2.Zero, forward, new Vector2(0.15f, 0.5f), 0f, trapezoid));
        Assert.True(MeleeGeometry.Hits(Vector2.Zero, forward, new Vector2(0.15f, 2.75f), 0f, trapezoid));
    }

    [Fact]
    public void Wedge_limits_the_angle_and_rounds_the_far_end()
    {
        var wedge = MeleeWeaponShape.Baseline with { Kind = MeleeShapeKind.Wedge };
        var forward = new Vector2(0f, 1f);
        // This is the same origin as the trapezoid. At places a point at a given angle from +Y and
        // a given distance from that origin.
        var origin = new Vector2(-0.25f, 0.5f);
        Vector2 At(float degrees, float distance) =>
            origin + distance * new Vector2(MathF.Sin(degrees * MathF.PI / 180f), MathF.Cos(degrees * MathF.PI / 180f));
        // At 1.5 from the origin, 20° off the facing is inside the wedge and 45° is outside.
        Assert.True(MeleeGeometry.Hits(Vector2.Zero, forward, At(20f, 1.5f), 0f, wedge));
        Assert.False(MeleeGeometry.Hits(Vector2.Zero, forward, At(45f, 1.5f), 0f, wedge));
        // At 25°, 2.27 hits and 2.28 misses. The far end there is about 2.275 from the origin, the
        // same distance as the trapezoid's cap on its axis, so the wedge ends in an arc rather
        // than a straight edge.
        Assert.True(MeleeGeometry.Hits(Vector2.Zero, forward, At(25f, 2.27f), 0f, wedge));
        Assert.False(MeleeGeometry.Hits(Vector2.Zero, forward, At(25f, 2.28f), 0f, wedge));
    }

    [Fact]
    public void Shape_scaling_is_clamped_and_unknown_kinds_are_invalid_capsules()
    {
        // A length factor of 10 and a width factor of 0.1 both reach their clamps: 4.5 long and
        // 0.38 wide.
        var scaled = MeleeWeaponShape.Baseline.WithScale(10f, 0.1f);
        Assert.Equal(4.5f, scaled.Length, 5);
        Assert.Equal(0.38f, scaled.Width, 5);
        // Kind 9 is not a named MeleeShapeKind. IsValid rejects it, yet Hits answers for it as for
        // the baseline capsule, shown by the equal results at (0, 3.25).
        var unknown = MeleeWeaponShape.Baseline with { Kind = (MeleeShapeKind)9 };
        Assert.False(unknown.IsValid());
        Assert.True(MeleeWeaponShape.Baseline.IsValid());
        var target = new Vector2(0f, 3.25f);
        Assert.Equal(MeleeGeometry.Hits(Vector2.Zero, Vector2.UnitY, target, 0f, MeleeWeaponShape.Baseline),
            MeleeGeometry.Hits(Vector2.Zero, Vector2.UnitY, target, 0f, unknown));
        Assert.Throws<ArgumentOutOfRangeException>(() => (MeleeTuning.Default with { AiMeleeMaxLength = 0.5f }).Validate());
    }

    [Fact]
    public void Status_bytes_are_little_endian_and_clamp_stack_counts()
    {
        // 300 stacks do not fit in one byte. The copy read back from the bytes has 255.
        var status = With(Effect(StatusEffectType.Burn, 2f, stacks: 300));
        // Effect0 is copied with a new SourceEntityId and stored back into slot 0.
        status.SetEffect(0, status.Effect0 with { SourceEntityId = 0x01020304 });
        var buffer = new byte[status.GetSerializedSize()];
        int offset = 0;
        status.Serialize(buffer, ref offset);
        // Slot 0 opens the buffer with one type byte, then the source id 0x01020304 written low
        // byte first as 4, 3, 2, 1.
        Assert.Equal(new byte[] { (byte)StatusEffectType.Burn, 4, 3, 2, 1 }, buffer[..5]);

        offset = 0;
        var copy = new StatusEffectComponent();
        copy.Deserialize(buffer, ref offset);
        Assert.Equal(255, copy.Effect0.StackCount);
        Assert.Equal(StatusEffectType.Burn, copy.Effect0.Type);
    }
}
