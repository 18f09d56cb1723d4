/*
 * Exercises each public part of the combat library once: stacked status effects turned into speed,
 * damage and blocking answers, resisted damage on vitals, skill mastery ranks and level scaling,
 * melee hit tests and a telegraph footprint, seeded random streams and fixed-point scalars, and a
 * byte round trip of three components written one after another into one buffer. The expected
 * values are worked out by hand from the inputs, so each assertion is also a small example of the
 * rule it checks.
 */
using System.Numerics;
using CombatCore.Damage;
using CombatCore.Determinism;
using CombatCore.Geometry;
using CombatCore.Skills;
using CombatCore.Stats;
using CombatCore.Status;

namespace CombatCore.Specs;

/// <summary>One test per public job of the library.</summary>
public class JobTests
{
    [Fact]
    public void Status_effects_applied_and_stacked_change_speed_damage_and_blocking()
    {
        // Each effect gets its own slot, 0 to 4, and all have 60 ticks left, so every one of them
        // is active when the multipliers are read.
        var status = StatusEffectComponent.Create();
        status.SetEffect(0, StatusEffectInstance.Create(StatusEffectType.Slow, 7, 60, 0.5f));
        status.SetEffect(1, StatusEffectInstance.Create(StatusEffectType.Haste, 7, 60, 0.3f));
        // StackCount is set on the local instance before SetEffect stores it, and the boost is
        // expected to count twice.
        var boost = StatusEffectInstance.Create(StatusEffectType.DamageBoost, 7, 60, 0.25f);
        boost.StackCount = 2;
        status.SetEffect(2, boost);
        status.SetEffect(3, StatusEffectInstance.Create(StatusEffectType.DamageReduction, 7, 60, 0.2f));
        status.SetEffect(4, StatusEffectInstance.Create(StatusEffectType.Root, 7, 60, 0f));

        // The expected 0.65 is the slow's 0.5 times the haste's 1 + 0.3. The last argument allows
        // float error up to 4 decimal places.
        Assert.Equal(0.65f, status.GetSpeedMultiplier(), 4);
        // 1 + 0.25 × 2 stacks = 1.5 damage dealt. The 0.2 reduction leaves 1 − 0.2 = 0.8 of
        // incoming damage taken.
        Assert.Equal(1.5f, status.GetDamageDealtMultiplier(), 4);
        Assert.Equal(0.8f, status.GetDamageTakenMultiplier(), 4);
        // Root blocks movement only. Attacks stay allowed because no Stun is in any slot.
        Assert.True(status.IsMovementBlocked());
        Assert.False(status.IsAttackBlocked());
        Assert.True(status.HasEffect(StatusEffectType.Slow));
        // GetEffectOfType gives a nullable value: the active instance of that type, or null when
        // no slot holds one.
        Assert.Equal(0.3f, status.GetEffectOfType(StatusEffectType.Haste)!.Value.Magnitude);
        Assert.Null(status.GetEffectOfType(StatusEffectType.Stun));
    }

    [Fact]
    public void Damage_resisted_by_stats_drains_vitals_to_death_and_healing_caps_at_max()
    {
        var defender = CombatStatsComponent.Default;
        defender.SetResistance(DamageType.Fire, 0.25f);
        // The test applies the resistance itself: 20 × (1 − 0.25) = 15 fire damage.
        float fireHit = 20f * (1f - defender.GetResistance(DamageType.Fire));

        // 40 − 15 leaves 25 health, which is 25 / 40 = 0.625 of the maximum.
        var vitals = VitalsComponent.Create(40f).ApplyDamage(fireHit);
        Assert.Equal(25f, vitals.Health);
        Assert.Equal(0.625f, vitals.HealthPercent);
        Assert.False(vitals.IsDead);

        // Healing far beyond the missing 15 stops at the maximum of 40 given to Create.
        vitals = vitals.Heal(100f);
        Assert.Equal(40f, vitals.Health);

        // The final 0 is expected whatever the negative hit does, since 1000 exceeds both 40 and
        // 50. Health floors at 0 rather than going negative.
        vitals = vitals.ApplyDamage(-10f).ApplyDamage(1000f);
        Assert.Equal(0f, vitals.Health);
        Assert.True(vitals.IsDead);
    }

    [Fact]
    public void Skill_mastery_sets_rank_scaling_and_the_loadout_keeps_cooldowns()
    {
        var loadout = new SkillLoadoutComponent();
        // A skill with no stored state comes back at level 1.
        var state = loadout.GetOrCreateState(11);
        Assert.Equal(1, state.Level);

        // 60 mastery points is exactly the rank-3 threshold of the mastery theory in RuleTests.
        // The cooldown tick is set so the test can show that SetState keeps it.
        state.MasteryPoints = 60;
        state.CooldownUntilTick = 120;
        loadout.SetState(11, state);

        int level = loadout.GetSkillLevel(11);
        Assert.Equal(3, level);
        Assert.Equal(120, loadout.GetOrCreateState(11).CooldownUntilTick);
        // A skill id that was never stored reports level 0, not the 1 of a freshly created state.
        Assert.Equal(0, loadout.GetSkillLevel(12));
        // These are exact float comparisons with no precision argument, so the scaling factors
        // must come back exactly as written; any change in how they are computed can fail here
        // even when the value agrees to four decimals.
        Assert.Equal(1.45f, SkillLevelScaling.Power(SkillLevelProfile.Offensive, level));
        Assert.Equal(0.90f, SkillLevelScaling.Cooldown(SkillLevelProfile.Utility, level));
        Assert.Equal(1.20f, SkillLevelScaling.Duration(SkillLevelProfile.Utility, level));
        Assert.Equal(1.10f, SkillLevelScaling.Area(SkillLevelProfile.Offensive, level));
    }

    [Fact]
    public void Melee_hit_tests_and_telegraph_share_the_swing_geometry()
    {
        // The attacker is at the origin facing +Y. HitsBaseline and Hits with the Baseline shape
        // must agree on the same point and radius 0.5.
        var forward = new Vector2(0f, 1f);
        Assert.True(MeleeGeometry.HitsBaseline(Vector2.Zero, forward, new Vector2(0f, 2f), 0.5f));
        // The same distance straight behind misses, so the baseline swing depends on facing.
        Assert.False(MeleeGeometry.HitsBaseline(Vector2.Zero, forward, new Vector2(0f, -2f), 0.5f));
        Assert.True(MeleeGeometry.Hits(Vector2.Zero, forward, new Vector2(0f, 2f), 0.5f, MeleeWeaponShape.Baseline));
        Assert.True(MeleeGeometry.IsTargetInAiMeleeCapsule(Vector2.Zero, forward, new Vector2(0f, 1.5f), 1.5f, 0.4f));

        // A swing toward +X has yaw π/2. Its segment runs from (0.5, 0.25) to (2.75, 0.25), which
        // is 2.25 long; TotalLength 3.2 is that length plus two end caps of radius 0.475. The
        // start is the trapezoid origin (−0.25, 0.5) from RuleTests, turned from +Y to +X.
        var footprint = MeleeTelegraphGeometry.CreateSlashCapsule(Vector2.Zero, new Vector2(2f, 0f));
        Assert.Equal(MathF.PI / 2f, footprint.Yaw, 5);
        Assert.Equal(0.475f, footprint.Radius, 5);
        Assert.Equal(3.2f, footprint.TotalLength, 5);
        Assert.Equal(new Vector2(0.5f, 0.25f), footprint.Start);
        Assert.Equal(new Vector2(2.75f, 0.25f), footprint.End);

        // Target (3, 5, 4) gives (0.6, 0, 0.8). That is (3, 0, 4), the target with its Y part
        // dropped, divided by its length 5, and it is compared with exact Vector3 equality.
        Vector3 facing = MeleeGeometry.ResolveFacingToTarget(Vector3.Zero, new Vector3(3f, 5f, 4f), Vector3.UnitZ);
        Assert.Equal(new Vector3(0.6f, 0f, 0.8f), facing);
    }

    [Fact]
    public void Rng_streams_and_scalars_repeat_for_the_same_seed()
    {
        static uint[] Draw(DeterministicRandomStream s) => [s.NextUInt(), s.NextUInt(), s.NextUInt(), s.NextUInt()];

        // The same seed and the same scope arguments must give the same sequence. Changing only
        // the tick argument, from 100 to 101, must change it.
        var a = new AuthoritativeRngService(42).CreateScopedStream(3, 100, 1, 2);
        var b = new AuthoritativeRngService(42).CreateScopedStream(3, 100, 1, 2);
        var otherTick = new AuthoritativeRngService(42).CreateScopedStream(3, 101, 1, 2);
        uint[] first = Draw(a);
        Assert.Equal(first, Draw(b));
        Assert.NotEqual(first, Draw(otherTick));
        // The four draws of one stream must all differ, which a stream stuck on one value would
        // fail.
        Assert.Equal(4, first.Distinct().Count());

        // 0.99999994 is the largest float below 1, so NextFloat must never return 1.0. The 200
        // draws sample that range.
        var s = new AuthoritativeRngService(7).CreateScopedStream(1, 0);
        for (int i = 0; i < 200; i++)
            Assert.InRange(s.NextFloat(), 0f, 0.99999994f);

        // Scalars count thousandths. 1.2345 becomes 1235 units, and both 0.1 and 0.1004 become 100
        // units, so they compare equal.
        Assert.Equal(1235, AuthoritativeScalar.FromFloat(1.2345f).Units);
        Assert.Equal(AuthoritativeScalar.FromFloat(0.1f), AuthoritativeScalar.FromFloat(0.1004f));
        // −1.5 is exactly −1500 units, so converting back gives −1.5 with no rounding.
        Assert.Equal(-1.5f, AuthoritativeScalar.FromFloat(-1.5f).ToSingle());
    }

    [Fact]
    public void Components_round_trip_through_their_fixed_byte_form()
    {
        var status = StatusEffectComponent.Create();
        // Burn lasts 10 ticks with 3 periodic pulses. Create derives a pulse countdown of 4 (10 /
        // 3 rounded up), and that value must survive the round trip.
        status.SetEffect(5, StatusEffectInstance.Create(StatusEffectType.Burn, 9, 10, 2.5f, 33, DamageScalingMode.None, 1.4f, 3));
        status.LastMutatedTick = 77;
        var stats = CombatStatsComponent.Default;
        stats.SetResistance(DamageType.Shadow, 0.4f);
        var vitals = new VitalsComponent(50f, 12f);

        // All three components share one buffer, each writing at the running offset in turn, so
        // they must be read back in the same order.
        var buffer = new byte[status.GetSerializedSize() + stats.GetSerializedSize() + vitals.GetSerializedSize()];
        int offset = 0;
        status.Serialize(buffer, ref offset);
        stats.Serialize(buffer, ref offset);
        vitals.Serialize(buffer, ref offset);
        // The sizes are fixed: 256 bytes of status, 76 of stats and 8 of vitals (its two floats),
        // 340 in all.
        Assert.Equal(256 + 76 + 8, offset);

        offset = 0;
        // The components are made with new rather than Create, so Deserialize must overwrite every
        // field that the equality checks compare.
        var status2 = new StatusEffectComponent();
        var stats2 = new CombatStatsComponent();
        var vitals2 = new VitalsComponent();
        status2.Deserialize(buffer, ref offset);
        stats2.Deserialize(buffer, ref offset);
        vitals2.Deserialize(buffer, ref offset);

        // Reading consumes exactly the bytes that were written.
        Assert.Equal(buffer.Length, offset);
        Assert.Equal(status, status2);
        Assert.Equal(stats, stats2);
        Assert.Equal(vitals, vitals2);
        Assert.Equal(4, status2.Effect5.PeriodicPulseCountdownTicks);
    }
}
