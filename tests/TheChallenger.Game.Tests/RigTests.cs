/*
 * Checks how units are drawn as skeletal rigs, from picking a clip out of a unit's snapshot state
 * to posing and painting it. UnitClipSelector turns movement, attack phase and weapon family into
 * a preferred clip, a generic clip and a gait. AttackTimeline turns a swing's phase ticks into a
 * stage and a progress, and the rig adapter turns that into a pose. RigUnitPainter holds the last
 * pose and paints pieces into a viewport. The shipped content and the challenger rig are loaded
 * once and shared, and RigPoseInvariants is checked against every shipped gait and attack.
 */
using CombatCore.Animation;
using CombatCore.Attacks;
using LufulusOnline.Shared.AI;
using LufulusOnline.Simulation.Combat;
using LufulusOnline.Simulation.Equipment;
using SFML.Graphics;
using SFML.System;
using TheChallenger.Contracts;
using TheChallenger.Game.Animation;

namespace TheChallenger.Game.Tests;

/// <summary>Units drawn as rigs: clip choice, the swing timeline, the painter and the shipped rig's pose rules.</summary>
public sealed class RigTests
{
    /// <summary>
    /// Loaded once for the class; the null-forgiving operator means a failed load shows up as a
    /// null reference at first use, not here.
    /// </summary>
    private static readonly ContentCatalog Content = ContentLoader.Load().Catalog!;
    private static readonly RigUnitPainter Painter = new(Content, AppContext.BaseDirectory);
    /// <summary>
    /// The challenger rig from the shared painter; tests sample and pose it directly, and the
    /// pose-rule cases are built from its clip names.
    /// </summary>
    private static readonly CrossBoneRigAdapter Rig = Painter.Select(null, "challenger").Rig!;

    [Fact]
    public void A_units_snapshot_state_picks_its_clip()
    {
        // With 3 and 4 as the first two arguments and the phase Idle, the selector picks running:
        // the preferred clip joins gait and family ("run_sword"), while the generic clip and the
        // gait stay "run".
        var running = UnitClipSelector.SelectForPlayer(3f, 4f, AttackPhase.Idle, CombatAnimationPreset.Slash, "sword", 0);
        Assert.Equal(("run_sword", "run", "run"), (running.Preferred, running.LufulusClip, running.Gait));
        // A swing overrides movement; the swing count picks the style.
        var swinging = UnitClipSelector.SelectForPlayer(3f, 4f, AttackPhase.Strike, CombatAnimationPreset.Slash, "sword", 2);
        // Swing count 2 appears as the style number in the preferred name; the generic clip
        // carries no count.
        Assert.Equal(("attack_sword_2", "attack_weapon_slash"), (swinging.Preferred, swinging.LufulusClip));
        // Airborne keeps the gait it left the ground with.
        var jumping = UnitClipSelector.SelectForPlayer(0f, 0f, AttackPhase.Idle, CombatAnimationPreset.Slash, "", 0, "walk", airborne: true);
        // Zero speed and an empty family still give "jump" when airborne, and the gait reported is
        // the "walk" passed in as the one held before leaving the ground.
        Assert.Equal(("jump", "walk"), (jumping.Preferred, jumping.Gait));
        // Running holds down to the exit speed; a creature without a measured speed walks by its state.
        Assert.Equal("run", UnitClipSelector.SelectForAgent(AIState.Chase, AttackPhase.Idle, CombatAnimationPreset.Slash, "axe", 0, 3f, "run").Gait);
        Assert.Equal("walk", UnitClipSelector.SelectForAgent(AIState.Chase, AttackPhase.Idle, CombatAnimationPreset.Slash, "axe", 0, 3f, "idle").Gait);
        // With no measured speed and no previous gait, the Wander state alone gives a walk, and
        // the claw family is added to the preferred clip.
        Assert.Equal("walk_claw", UnitClipSelector.SelectForAgent(AIState.Wander, AttackPhase.Idle, CombatAnimationPreset.Slash, "claw", 0, null, null).Preferred);
    }

    [Fact]
    public void A_swing_reads_its_stage_and_progress_from_the_snapshot()
    {
        // Strike began at tick 100 and lasts 4 ticks; the display sits halfway from tick 100 to 105.
        int ticks = AttackTimeline.PhaseTicks(AttackPhase.Strike, 18, 4, 16);
        var sample = new SwingSample(1, AttackTimeline.StageOf(AttackPhase.Strike),
            AttackTimeline.PhaseProgress(105, 0.5f, 100, ticks, 100));
        Assert.Equal(SwingStage.Strike, sample.Stage);
        Assert.Equal(0.625f, sample.Progress, 3);
        // Whole-swing progress counts the 18 windup ticks plus 0.625 × 4 = 2.5 strike ticks out of
        // 18 + 4 + 16 = 38, which is about 0.539.
        Assert.Equal((18f + 2.5f) / 38f, AttackTimeline.SwingProgress(sample.Stage, sample.Progress, 18, 4, 16), 3);
        // The clip position starts the strike at the windup fraction 0.36 and moves 0.625 of the
        // way through the 0.16 strike span, giving 0.46; the recovery share 0.48 plays no part in
        // this stage.
        Assert.Equal(0.36f + 0.16f * 0.625f, AttackTimeline.ClipPosition(sample.Stage, sample.Progress, 0.36f, 0.16f, 0.48f), 3);
    }

    /// <summary>
    /// A swing counts as new when the attacker leaves Idle or Recovery for a windup or strike, or
    /// when a windup shows a later start tick (10 to 30). A windup seen again, a windup turning
    /// into its strike, or a strike ending in Idle does not start a new swing.
    /// </summary>
    [Theory]
    [InlineData(AttackPhase.Idle, 0, AttackPhase.AttackWindup, 10, true)]
    [InlineData(AttackPhase.Idle, 0, AttackPhase.Strike, 10, true)]
    [InlineData(AttackPhase.AttackWindup, 10, AttackPhase.AttackWindup, 10, false)]
    [InlineData(AttackPhase.AttackWindup, 10, AttackPhase.Strike, 28, false)]
    [InlineData(AttackPhase.Recovery, 32, AttackPhase.AttackWindup, 48, true)]
    [InlineData(AttackPhase.AttackWindup, 10, AttackPhase.AttackWindup, 30, true)]
    [InlineData(AttackPhase.Strike, 28, AttackPhase.Idle, 32, false)]
    public void A_new_swing_starts_only_from_rest_or_a_fresh_windup(AttackPhase before, int beforeStart, AttackPhase now, int start, bool fresh)
        => Assert.Equal(fresh, AttackTimeline.IsNewSwing(before, beforeStart, now, start));

    /// <summary>
    /// The arguments are the display tick, interpolation alpha, phase start, phase length and
    /// previous snapshot tick. In row one, alpha 1 between 98 and 99 sits at 99, before the start
    /// at 100, so the progress is 0. In row three, with no previous tick, alpha is ignored and tick
    /// 102 is 2 of 4 ticks in, so 0.5.
    /// </summary>
    [Theory]
    [InlineData(99, 1f, 100, 4, 98, 0f)]  // before the phase: clamped to its start
    [InlineData(110, 1f, 100, 4, 105, 1f)] // past its end: done
    [InlineData(102, 0f, 100, 4, null, 0.5f)] // one snapshot only: shown at its tick
    [InlineData(102, 0.3f, 100, 0, 100, 1f)] // a phase of no length reads as done
    public void Swing_progress_is_clamped_and_lengthless_phases_are_done(int tick, float alpha, int start, int length, int? previous, float expected)
        => Assert.Equal(expected, AttackTimeline.PhaseProgress(tick, alpha, start, length, previous), 3);

    [Fact]
    public void The_painter_poses_and_paints_a_rig_as_the_unit_moves()
    {
        // A fresh painter keeps the Pieces and Posed counts below from including work done through
        // the shared Painter.
        var painter = new RigUnitPainter(Content, AppContext.BaseDirectory);
        var selection = painter.Select(null, "challenger");
        var loadout = UnitRigLoadout.Player(EquipmentTemplates.WeaponTemplateFor(WeaponType.Sword), 0, 0, 0);
        // The family comes from the sword template in the loadout.
        string family = painter.AnimationFamily(selection, loadout);
        Assert.Equal("sword", family);
        var clip = UnitClipSelector.SelectForPlayer(3f, 0f, AttackPhase.Idle, CombatAnimationPreset.Slash, family, 0);

        // The render target is null here; (400, 300) falls inside the 800 by 600 rectangle and
        // (5000, 300) falls outside it in the visibility checks below.
        painter.BeginFrame(null!, new FloatRect(0f, 0f, 800f, 600f));
        // The rig has no "run_sword", so the generic "run" plays; each pose moves the limbs on.
        var first = painter.Pose(selection, -1, clip, null, 0.1f, posed: true)!;
        var second = painter.Pose(selection, -1, clip, null, 0.15f, posed: true)!;
        Assert.NotEqual(Foot(first), Foot(second));
        // Off cadence the last pose is held.
        Assert.Same(second, painter.Pose(selection, -1, clip, null, 0.15f, posed: false));

        // Paint returns true when it drew; the test without a kit below expects false.
        Assert.True(painter.Paint(selection, second, new RigPaint(new Vector2f(400f, 300f), 25.6f, new Color(40, 90, 255), 30f, loadout)));
        // Ten body parts and the sword.
        Assert.Equal(11, painter.Pieces);
        // Posed counts only the two calls made with posed true; the held frame adds nothing.
        Assert.Equal(2, painter.Posed);
        Assert.True(painter.IsVisible(new Vector2f(400f, 300f), 25.6f));
        Assert.False(painter.IsVisible(new Vector2f(5000f, 300f), 25.6f));

        // Single() fails the test if the rig has no l_foot bone or has more than one.
        static (float, float) Foot(RigPoseFrame pose) => pose.Bones.Where(b => b.Name == "l_foot").Select(b => (b.WorldX, b.WorldY)).Single();
    }

    [Fact]
    public void A_creature_is_drawn_on_its_types_rig_and_a_unit_without_one_falls_back()
    {
        // The first creature type in the content, used as the grunt.
        var grunt = Content.CreatureTypes.Types[0];
        Assert.NotNull(Painter.Select(grunt.CreatureIds[0], null).Rig);
        // A creature is painted with the shared creature kit, not a named one.
        Assert.Equal(RigUnitPainter.CreatureKit, Painter.Select(grunt.CreatureIds[0], null).Kit!.Name);

        // A copy of the content whose only type names the rig "dragon"; a painter built from it
        // finds no rig for that type.
        var unrigged = Content with { CreatureTypes = new CreatureTypeCatalog { Types = [grunt with { Rig = "dragon" }] } };
        var painter = new RigUnitPainter(unrigged, AppContext.BaseDirectory);
        var selection = painter.Select(grunt.CreatureIds[0], null);
        Assert.Null(selection.Rig);
        // Without a rig the pose is null, even for the death clip.
        Assert.Null(painter.Pose(selection, 7, UnitClipSelector.DeathChoice(7), null, 0.1f, true));
        // A kit the sprite file lacks paints nothing, so the layer draws its fallback.
        var noKit = painter.Select(null, "ghost");
        // Any rig frame serves here, since the missing kit decides the result.
        Assert.False(painter.Paint(noKit, Rig.Sample("idle", 0f), new RigPaint(default, 20f, new Color(255, 40, 40), 0f, default)));
    }

    [Fact]
    public void A_swing_pins_the_attack_clip_to_its_strike()
    {
        // The split gives the fractions of the clip spent in windup and strike; their sum is the
        // clip time of the hit.
        Assert.True(Rig.TryGetAttackSplit("attack_weapon_slash", out var split));
        // Strike at progress 1 is the end of the strike, so the right hand must match the clip
        // sampled at WindupFraction + StrikeFraction, to two decimals.
        var struck = Rig.TryPose(42, new RigPlaybackRequest("attack_weapon_slash", new SwingSample(1, SwingStage.Strike, 1f)), 0.016f)!;
        var expected = Rig.Sample("attack_weapon_slash", split.WindupFraction + split.StrikeFraction);
        Assert.Equal(Hand(expected), Hand(struck), 2);
        // Recovery of the same swing moves on; it never rewinds to the windup.
        var recovering = Rig.TryPose(42, new RigPlaybackRequest("attack_weapon_slash", new SwingSample(1, SwingStage.Recovery, 0.5f)), 0.016f)!;
        // Same unit 42 and swing 1 at a later stage: the hand height must differ from the strike
        // pose.
        Assert.NotEqual(Hand(struck), Hand(recovering), 2);

        static float Hand(RigPoseFrame pose) => pose.Bones.Single(b => b.Name == "r_hand").WorldY;
    }

    /// <summary>
    /// Builds the pose-rule cases: idle and walk with a sword and run with no family, each at four
    /// clip times; every attack clip at its hit; and the bow draw held at 0.55.
    /// </summary>
    public static TheoryData<string, RigPoseKind, string, float> ShippedPoses()
    {
        var data = new TheoryData<string, RigPoseKind, string, float>();
        foreach (var t in new[] { 0f, 0.25f, 0.5f, 0.75f })
        {
            data.Add("idle", RigPoseKind.Idle, "sword", t);
            data.Add("walk", RigPoseKind.Walk, "sword", t);
            data.Add("run", RigPoseKind.Run, "", t);
        }
        // Ordinal comparison keeps the prefix match culture-independent; each rig clip whose name
        // starts with "attack_" becomes a case.
        foreach (var clip in Rig.ClipNames.Where(c => c.StartsWith("attack_", StringComparison.Ordinal)))
        {
            // "bow" is tested before "claw", so a name holding both counts as bow. Names
            // containing punch, arcane, guard or throw get the empty family, and any other attack
            // is checked as a sword.
            string family = clip.Contains("bow") ? "bow" : clip.Contains("claw") ? "claw"
                : clip.Contains("punch") || clip.Contains("arcane") || clip.Contains("guard") || clip.Contains("throw") ? "" : "sword";
            // Time -1 marks an attack to be checked at its hit; the theory turns it into a clip
            // time.
            data.Add(clip, RigPoseKind.Hit, family, -1f);
        }
        data.Add("attack_bow_draw", RigPoseKind.BowHold, "bow", 0.55f);
        return data;
    }

    /// <summary>Every shipped gait holds its hands near the body with bent elbows, and every attack reaches forward at its hit.</summary>
    [Theory]
    [MemberData(nameof(ShippedPoses))]
    public void The_shipped_rig_keeps_the_pose_rules(string clip, RigPoseKind kind, string family, float time)
    {
        // A clip without a split keeps time -1 and is sampled there.
        if (time < 0f && Rig.TryGetAttackSplit(clip, out var split))
            time = split.WindupFraction + split.StrikeFraction;
        // Check returns null when the rules hold, and otherwise a message naming the broken rule,
        // as the next test shows.
        Assert.Null(RigPoseInvariants.Check(kind, family, Rig.Sample(clip, time).Bones, Rig.RestPose));
    }

    [Fact]
    public void The_pose_rules_catch_stray_hands_open_elbows_and_short_strikes()
    {
        var rest = Rig.RestPose;
        var guard = Rig.Sample("idle", 0f).Bones;
        // Measured against itself, the rest pose fails the sword idle rule on the left elbow.
        Assert.Equal("l elbow is open", RigPoseInvariants.Check(RigPoseKind.Idle, "sword", rest, rest));
        // Bows may idle with a straight arm.
        Assert.Null(RigPoseInvariants.Check(RigPoseKind.Idle, "bow", rest, rest));
        // Only the right hand moves, to WorldY -3 in the guard pose, and the walk rule reports it
        // as leaving the body.
        var strayed = guard.Select(b => b.Name == "r_hand" ? b with { WorldY = -3f } : b).ToArray();
        Assert.Equal("r hand strays from the body", RigPoseInvariants.Check(RigPoseKind.Walk, "sword", strayed, rest));
        // In the slash sampled at 0.52, both hands pulled back to WorldX 0 fail the forward-reach
        // rule.
        var pulled = Rig.Sample("attack_weapon_slash", 0.52f).Bones.Select(b => b.Name.EndsWith("_hand") ? b with { WorldX = 0f } : b).ToArray();
        Assert.Equal("the strike does not reach forward", RigPoseInvariants.Check(RigPoseKind.Hit, "sword", pulled, rest));
        // A rest pose without arms checks nothing.
        Assert.Null(RigPoseInvariants.Check(RigPoseKind.Hit, "sword", strayed, []));
        // The upper arm runs from (0,0) to (1,0) and the forearm on to (1,1), a right angle, so
        // side 'l' bends 90 degrees.
        Assert.Equal(90f, RigPoseInvariants.ElbowBendDegrees(
            [new("l_shoulder", 0, 0, 0, 0, 0, 1), new("l_arm", 1, 0, 0, 0, 0, 1), new("l_frontarm", 1, 1, 0, 0, 0, 1)], 'l'), 3);
    }
}
