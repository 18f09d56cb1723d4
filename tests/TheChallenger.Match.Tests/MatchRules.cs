/*
 * Checks the match layer against the shipped content: a full ArenaSession won by one bot,
 * WaveDirector's phase flow over a FakeWorld, variant building, attack-timing requests and pilot
 * decisions. Director tests start at tick 0 and advance one tick at a time through StepUntil.
 * Between steps they change the fake world to clear waves, kill seats or bring them back, then
 * check the phase, wave index, events and outcome.
 */
using TheChallenger.Contracts;
using TheChallenger.Match;
using TheChallenger.Match.Pilots;

namespace TheChallenger.MatchSpecs;

public class MatchRules
{
    private static readonly LevelDefinition Level1 = FakeWorld.Content.Levels[0];

    /// <summary>
    /// Level 1 cut down to two grunt waves of 2 and 1 bodies with no hazards.
    /// </summary>
    private static LevelDefinition TwoWaves() => Level1 with
    {
        Waves = [new LevelWave { Mix = new Dictionary<string, int> { ["grunt"] = 2 } }, new LevelWave { Mix = new Dictionary<string, int> { ["grunt"] = 1 } }],
        Hazards = [],
    };

    /// <summary>
    /// Each pass updates at tick and then moves tick on, so the returned value is one less than the
    /// tick left in the caller's variable. For example, if the update at tick 5 makes done true,
    /// tick ends at 6 and 5 is returned. If done already holds, no update runs and tick - 1 comes
    /// back.
    /// </summary>
    private static int StepUntil(WaveDirector director, ref int tick, Func<bool> done, int limit = 5000)
    {
        // Returns the tick whose update made it true.
        for (var end = tick + limit; !done(); tick++)
        {
            Assert.True(tick < end, $"stuck in {director.Phase} at tick {tick}");
            director.Update(tick);
        }
        return tick - 1;
    }

    [Fact]
    public void ASmallMatchIsWonByOneBotPilot()
    {
        // One grunt in one wave and no minimum difficulty.
        var level = TwoWaves() with { Waves = [new LevelWave { Mix = new Dictionary<string, int> { ["grunt"] = 1 } }], MinDifficultyPercent = 0 };
        using var session = ArenaSession.Create(FakeWorld.Content, level, ArenaConfig.ForLevel(level.Id),
            [new ArenaSeatRequest(101, "Bot", PlayableClasses.Warrior, IsPilot: true)], new ArenaSessionOptions { Seed = 3 });
        // Run must reach Victory within its tick budget, and the single seat's result must show
        // damage dealt.
        Assert.Equal(ArenaOutcome.Victory, session.Run(50 * 120));
        Assert.True(session.BuildResults().Single().DamageDealt > 0);
    }

    [Fact]
    public void DirectorSeatsCountsDownFightsBreathesAndWins()
    {
        var world = new FakeWorld();
        world.Seat(101);
        var director = new WaveDirector(FakeWorld.Plan(TwoWaves()), world);
        var started = new List<(int Wave, int Tick)>();
        director.WaveStarted += (wave, at) => started.Add((wave, at));
        director.Start(0);
        var tick = 0;

        // Seating lasts SeatingTicks from Start(0), so the update at exactly that tick moves to
        // Countdown.
        Assert.Equal(WaveDirector.SeatingTicks, StepUntil(director, ref tick, () => director.Phase == ArenaPhase.Countdown));
        var fighting = StepUntil(director, ref tick, () => director.Phase == ArenaPhase.Fighting);
        // WaveStarted fires once, for wave 0, at the tick the fight begins.
        Assert.Equal((0, fighting), started.Single());
        StepUntil(director, ref tick, () => world.Spawned.Count == 2);
        // Both grunts of the first wave are spawned from variants of base creature 1.
        Assert.All(world.Spawned, spawn => Assert.Equal(1, CreatureVariantId.BaseIdOf(spawn.Template)));

        // Removing every non-player unit clears the wave.
        world.Units.RemoveAll(unit => !unit.IsPlayer);
        var breather = StepUntil(director, ref tick, () => director.Phase == ArenaPhase.Countdown);
        var second = StepUntil(director, ref tick, () => director.Phase == ArenaPhase.Fighting);
        // The gap between a cleared wave and the next fight is ClearBreatherSeconds at the fake's
        // 50 ticks per second.
        Assert.Equal(FakeWorld.Content.Rules.ClearBreatherSeconds * 50, second - breather);
        Assert.Equal(1, director.WaveIndex);
        StepUntil(director, ref tick, () => world.Spawned.Count == 3);
        world.Units.RemoveAll(unit => !unit.IsPlayer);
        // Clearing the last wave ends the match in Victory.
        StepUntil(director, ref tick, () => director.IsFinished);
        Assert.Equal(ArenaOutcome.Victory, director.Outcome);
    }

    [Fact]
    public void AnUnclearedWaveStacksTheNextOnItsTimerThenRunsIntoOvertime()
    {
        var world = new FakeWorld();
        world.Seat(101);
        var director = new WaveDirector(FakeWorld.Plan(TwoWaves()), world);
        director.Start(0);
        var tick = 0;
        var first = StepUntil(director, ref tick, () => director.Phase == ArenaPhase.Fighting);
        // Nobody clears the first wave, so the second starts exactly TimerTicks after the first
        // fight began.
        var second = StepUntil(director, ref tick, () => director.WaveIndex == 1);
        Assert.Equal(director.TimerTicks, second - first);
        // With the last wave also left standing, the director moves to Overtime and the outcome
        // stays InProgress.
        StepUntil(director, ref tick, () => director.Phase == ArenaPhase.Overtime);
        Assert.Equal(ArenaOutcome.InProgress, director.Outcome);
    }

    [Fact]
    public void ALoneSeatFallingMidWaveLosesTheMatch()
    {
        var world = new FakeWorld();
        world.Seat(101);
        var director = new WaveDirector(FakeWorld.Plan(TwoWaves()), world);
        director.Start(0);
        var tick = 0;
        StepUntil(director, ref tick, () => director.Phase == ArenaPhase.Fighting);
        // The only seat dies during the fight, so nobody is left and the match is lost.
        world.Kill(101, tick);
        StepUntil(director, ref tick, () => director.IsFinished);
        Assert.Equal(ArenaOutcome.Defeat, director.Outcome);
    }

    [Fact]
    public void AFallenSeatIsRespawnedAfterTheDelayAndPlacedBesideTheParty()
    {
        var world = new FakeWorld();
        world.Seat(101);
        world.Seat(102);
        var director = new WaveDirector(FakeWorld.Plan(TwoWaves()), world);
        var respawned = new List<int>();
        director.SeatRespawned += (seat, _) => respawned.Add(seat);
        director.Start(0);
        var tick = 0;
        // Waits for the first wave's two spawns before the death.
        StepUntil(director, ref tick, () => world.Spawned.Count == 2);
        var diedAt = tick;
        world.Kill(102, diedAt);
        // The creatures are removed as well; the director must still ask for the respawn, and the
        // match must not end.
        world.Units.RemoveAll(unit => !unit.IsPlayer);
        var asked = StepUntil(director, ref tick, () => world.Respawned.Count > 0);
        // RespawnSeat is asked for exactly RespawnDelayTicks after the death.
        Assert.Equal(diedAt + WaveDirector.RespawnDelayTicks, asked);
        // Asking alone does not raise SeatRespawned.
        Assert.Empty(respawned);
        // Putting seat 102 back as a live unit is what lets the event fire.
        world.Seat(102);
        StepUntil(director, ref tick, () => respawned.Count > 0);
        Assert.Equal([102], respawned);
        Assert.False(director.IsFinished);
    }

    [Fact]
    public void VariantsAreScaledClonesOfTheRosterPerWaveRankAndParty()
    {
        var plan = FakeWorld.Plan(Level1, party: 2, seed: 5);
        // Each planned wave holds as many spawns as the level wave's TotalBodies.
        Assert.Equal(Level1.Waves.Select(wave => wave.TotalBodies), plan.Waves.Select(wave => wave.Count));
        var first = plan.Waves[0][0];
        Assert.True(CreatureVariantId.TryDecode(first.VariantId, out var variant));
        Assert.Equal((1, 0, CreatureRank.Normal), (variant.BaseId, variant.Wave, variant.Rank));
        var clone = plan.Variants.Single(definition => definition.Id == first.VariantId);
        var rules = FakeWorld.Content.Rules;
        // Health is base 100 × the level's creature scale × the size bucket's health factor × (1 +
        // the extra per player); the party of 2 adds one extra player.
        Assert.Equal(100f * Level1.CreatureHealthScale * rules.SizeBuckets[variant.SizeBucket].Health
                     * (1f + rules.PartyHealthPerExtraPlayer), clone.MaxHealth, 3);
        // Variants never flee and are leashed to at least ArenaLeashMeters.
        Assert.True(clone.Ai.NeverFleeOverride && clone.Ai.LeashRange >= VariantFactory.ArenaLeashMeters);
        // The third wave holds exactly one elite, and the fifth ends with the boss.
        Assert.Single(plan.Waves[2], spawn => spawn.Rank == CreatureRank.Elite);
        Assert.Equal(("boss", CreatureRank.Boss), (plan.Waves[4][^1].TypeKey, plan.Waves[4][^1].Rank));
        // The boss calls the costliest other type of its level (archers here) as summoned creatures.
        Assert.True(CreatureVariantId.TryDecode(plan.SummonVariant("boss", 4), out var summon));
        Assert.Equal((4, CreatureRank.Summoned), (summon.BaseId, summon.Rank));
        // A type without a summon gets 0.
        Assert.Equal(0, plan.SummonVariant("grunt", 0));

        // The base lookup returns null for id 2, and Build throws with a message naming
        // creatures.json.
        var error = Assert.Throws<InvalidOperationException>(() => VariantFactory.Build(Level1, ArenaConfig.ForLevel(Level1.Id),
            FakeWorld.Content, 1, 1, id => id == 2 ? null : FakeWorld.Base(id)));
        Assert.Contains("creatures.json", error.Message);
    }

    [Fact]
    public void AttackSpeedShortensWindupAndRecoveryOnceAndOnlyWhereSet()
    {
        // attackSpeed set to 50 percent for grunts only.
        var config = ArenaConfig.ForLevel(Level1.Id).WithPercent("grunt", "attackSpeed", 50);
        var plan = FakeWorld.Plan(Level1, config);
        var world = new FakeWorld();
        var grunt = world.Creature(plan.Waves[0][0].VariantId, windup: 30, recovery: 12);
        world.Creature(plan.Waves[1].First(spawn => spawn.TypeKey == "stalker").VariantId, windup: 30, recovery: 12);
        var applier = new AttackTimingApplier(plan, world);

        applier.Update(0);
        applier.Update(AttackTimingApplier.RequestCooldownTicks - 1);
        // A 50 percent increase divides by 1.5: windup 30 becomes 20, recovery 12 becomes 8, and
        // the cooldown factor is 1/1.5. Only one request is recorded before the cooldown ends.
        Assert.Equal([(grunt.Id, 20, 8, 1f / 1.5f)], world.Timings);
        applier.Update(AttackTimingApplier.RequestCooldownTicks);
        // The fake never applies timings, so the count reaches 2 at the cooldown tick.
        Assert.Equal(2, world.Timings.Count);
        // Once the world shows 20 and 8, no further request is made, and Requests stays at 2.
        world.Units[0] = grunt with { AttackWindupTicks = 20, AttackRecoveryTicks = 8 };
        applier.Update(100);
        Assert.Equal(2, applier.Requests);
    }

    [Fact]
    public void DifficultyDecidesHowSoonAPilotReactsToNewEnemies()
    {
        // Names match without regard to case, and an unknown name falls back to Normal.
        Assert.Same(PilotDifficulty.Hard, PilotDifficulty.FromName("HARD"));
        Assert.Same(PilotDifficulty.Normal, PilotDifficulty.FromName("brutal"));
        var kit = new PilotKit { ClassId = "Warrior" };
        PilotView View(int tick) => new()
        {
            Tick = tick, Self = new PilotUnit(101, 0f, 0f, 100f, 100f), Enemies = [new PilotUnit(7, 1f, 0f, 50f, 50f)],
            ArenaHalfExtentX = 30f, ArenaHalfExtentZ = 30f,
        };
        foreach (var difficulty in new[] { PilotDifficulty.Easy, PilotDifficulty.Normal, PilotDifficulty.Hard })
        {
            var brain = new BotPilotBrain(kit, difficulty);
            // First seeing the enemy at tick 100 starts the reaction delay; the pilot stays idle
            // through its last tick and then attacks.
            Assert.Equal(PilotIntent.Idle, brain.Decide(View(100)));
            Assert.Equal(PilotIntent.Idle, brain.Decide(View(100 + difficulty.ReactionDelayTicks - 1)));
            Assert.True(brain.Decide(View(100 + difficulty.ReactionDelayTicks)).Attack);
        }
        Assert.True(PilotDifficulty.Easy.ReactionDelayTicks > PilotDifficulty.Normal.ReactionDelayTicks);
        Assert.True(PilotDifficulty.Normal.ReactionDelayTicks > PilotDifficulty.Hard.ReactionDelayTicks);
    }

    [Fact]
    public void APilotTauntsALoneEnemyAndCastsNothingOverARunningAction()
    {
        var taunt = new PilotSkill(1, 1, PilotTargetMode.Self, PilotSkillRole.Taunt, 0f, 5f, 100, 10, 10f, false);
        var strike = new PilotSkill(2, 2, PilotTargetMode.Point, PilotSkillRole.Damage, 2f, 0f, 100, 10, 10f, false);
        int reacted = PilotDifficulty.Hard.ReactionDelayTicks;
        PilotView View(int tick, float health, bool busy) => new()
        {
            Tick = tick, Self = new PilotUnit(101, 0f, 0f, health, 100f), Enemies = [new PilotUnit(7, 1f, 0f, 50f, 50f)],
            ActionInProgress = busy, ArenaHalfExtentX = 30f, ArenaHalfExtentZ = 30f,
        };

        var tank = new BotPilotBrain(new PilotKit { ClassId = "Warrior", Skills = [taunt] }, PilotDifficulty.Hard);
        // This first call lets the pilot see the enemy, which starts its reaction delay.
        tank.Decide(View(0, 100f, false));
        // At full health with one enemy in view, the tank's first act after the delay is the
        // taunt.
        Assert.Equal(taunt.HotbarSlot, tank.Decide(View(reacted, 100f, false)).CastSlot);

        var fleeing = new BotPilotBrain(new PilotKit { ClassId = "Warrior", Skills = [strike] }, PilotDifficulty.Hard);
        fleeing.Decide(View(0, 10f, false));
        // While an action is running the pilot casts nothing, reported as slot -1.
        Assert.Equal(-1, fleeing.Decide(View(reacted, 10f, true)).CastSlot);
        // On the next tick, with the action over, the strike is cast.
        Assert.Equal(strike.HotbarSlot, fleeing.Decide(View(reacted + 1, 10f, false)).CastSlot);
    }
}
