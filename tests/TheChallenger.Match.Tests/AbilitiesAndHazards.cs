/*
 * Drives AbilityRunner, HazardRunner and BotPilotBrain tick by tick against a FakeWorld and checks
 * what they record there. Each ability kind runs from a shipped level plan whose creature type
 * lists it, until the world shows that kind's effect. Each hazard kind runs from a copied level
 * holding only that hazard. Pilots are checked for stepping out of dangerous telegraphs once the
 * warning tick has passed.
 */
using TheChallenger.Contracts;
using TheChallenger.Match;
using TheChallenger.Match.Pilots;

namespace TheChallenger.MatchSpecs;

public class AbilitiesAndHazards
{
    /// <summary>
    /// Each listed kind becomes a theory case, so a kind added to AbilityKinds.All or
    /// HazardKinds.All is covered without a new row.
    /// </summary>
    public static TheoryData<string> AbilityKindsAll => new(AbilityKinds.All);
    public static TheoryData<string> HazardKindsAll => new(HazardKinds.All);

    /// <summary>A shipped level and one of its spawns whose type lists the ability.</summary>
    private static (LevelPlan Plan, PlannedSpawn Spawn) Carrier(string kind)
    {
        foreach (var level in FakeWorld.Content.Levels)
        {
            var plan = FakeWorld.Plan(level);
            // Pairs each spawn with its wave index; a PackCall carrier must also have a summon for
            // that wave, and SummonVariant gives 0 when there is none.
            foreach (var (spawn, wave) in plan.Waves.SelectMany((spawns, wave) => spawns.Select(spawn => (spawn, wave))))
                if (FakeWorld.Content.CreatureTypes.Find(spawn.TypeKey)!.Abilities.Any(ability => ability.Kind == kind)
                    && (kind != AbilityKinds.PackCall || plan.SummonVariant(spawn.TypeKey, wave) != 0))
                    return (plan, spawn);
        }
        // Reached only when no level uses the kind, which fails that theory case.
        throw new InvalidOperationException($"no creature type in the content uses {kind}");
    }

    [Theory]
    [MemberData(nameof(AbilityKindsAll))]
    public void EveryAbilityKindActsFromItsContentFields(string kind)
    {
        var (plan, spawn) = Carrier(kind);
        var ability = FakeWorld.Content.CreatureTypes.Find(spawn.TypeKey)!.Abilities.First(candidate => candidate.Kind == kind);
        var world = new FakeWorld();
        var seat = world.Seat(101, 1f, 0f);
        // The StoneSkin caster starts at 10 health and the others at 100; a second creature of the
        // same variant stands nearby as the ally a WarCry must buff.
        var caster = world.Creature(spawn.VariantId, 0f, 0f, health: kind == AbilityKinds.StoneSkin ? 10f : 100f);
        var ally = world.Creature(spawn.VariantId, 0.5f, 0.5f);
        var runner = new AbilityRunner(plan, world);
        var warned = new List<ArenaTelegraph>();
        // Seconds become ticks at the fake's 50 per second, rounded up: 2.5 s gives 125 ticks and
        // 0.01 s gives 1.
        var durationTicks = (int)MathF.Ceiling(ability.DurationSeconds * 50);

        // Buffs are matched on exact target, effect, duration and magnitude; PackCall on any
        // spawn; every other kind on damage to the seat.
        bool Done() => kind switch
        {
            AbilityKinds.WarCry => world.Statuses.Contains((ally.Id, UnitEffect.DamageBoost, durationTicks, ability.Magnitude)),
            AbilityKinds.StoneSkin => world.Statuses.Contains((caster.Id, UnitEffect.DamageReduction, durationTicks, ability.Magnitude)),
            AbilityKinds.PackCall => world.Spawned.Count > 0,
            _ => world.Damaged.Any(hit => hit.Id == seat.Id),
        };

        for (var tick = 1; !Done(); tick++)
        {
            // 3000 ticks is one minute at 50 ticks per second.
            Assert.True(tick < 3000, $"{kind} never acted");
            // The DeathBurst caster is killed at tick 10, and the loop then waits for the burst to
            // hit the seat.
            if (kind == AbilityKinds.DeathBurst && tick == 10)
                world.Kill(caster.Id, tick);
            runner.Update(tick, live: true);
            // Collected every tick, so a telegraph seen at any point is still there for the check
            // below.
            warned.AddRange(runner.Telegraphs);
        }

        Assert.True(runner.AbilitiesUsed > 0);
        if (kind == AbilityKinds.PackCall)
        {
            // The caller's summon variant for its wave, Count of them.
            Assert.True(CreatureVariantId.TryDecode(spawn.VariantId, out var caller));
            // The summon is looked up by the wave decoded from the caller's own variant id.
            var summon = plan.SummonVariant(spawn.TypeKey, caller.Wave);
            Assert.Equal(CreatureRank.Summoned, CreatureVariantId.RankOf(summon));
            Assert.All(world.Spawned, spawned => Assert.Equal(summon, spawned.Template));
            // The loop stops on the first tick that spawns anything, so this requires the whole
            // group of Count to arrive in that one update.
            Assert.True(world.Spawned.Count >= ability.Count);
        }
        else if (kind is not (AbilityKinds.WarCry or AbilityKinds.StoneSkin))
        {
            // A strike is warned under its own kind's name before it lands.
            Assert.Contains(warned, telegraph => telegraph.Kind == kind && telegraph.LandsAtTick > telegraph.WarnedAtTick);
            Assert.Contains(world.Damaged, hit => hit.Id == seat.Id && hit.Amount > 0f);
        }
    }

    [Fact]
    public void AbilitiesWaitWhileTheFightIsNotLive()
    {
        var (plan, spawn) = Carrier(AbilityKinds.GroundSlam);
        var world = new FakeWorld();
        world.Seat(101, 1f, 0f);
        world.Creature(spawn.VariantId);
        var runner = new AbilityRunner(plan, world);
        for (var tick = 1; tick < 3000; tick++)
            runner.Update(tick, live: false);
        Assert.Equal((0, 0), (runner.AbilitiesUsed, world.Damaged.Count));
    }

    [Theory]
    [MemberData(nameof(HazardKindsAll))]
    public void EveryHazardKindLandsAfterItsWarning(string kind)
    {
        // Level 1 copied with a single hazard: every 2 s, radius 3 m, 10 damage, a 0.5 s warning,
        // lasting 2 s.
        var level = FakeWorld.Content.Levels[0] with
        {
            Hazards = [new LevelHazard { Kind = kind, EverySeconds = 2f, RadiusMeters = 3f, Damage = 10f, WarnSeconds = 0.5f, DurationSeconds = 2f }],
        };
        var world = new FakeWorld();
        var seat = world.Seat(101);
        var runner = new HazardRunner(level, world, seed: 7);
        var tick = 1;
        for (; runner.LandedCount == 0; tick++)
        {
            Assert.True(tick < 500, $"{kind} never landed");
            runner.Update(tick, waveIndex: 0, active: true);
            // Until the hazard lands, the seat must not have been damaged, not even during the
            // warning.
            if (runner.LandedCount == 0)
                Assert.All(world.Damaged, hit => Assert.NotEqual(seat.Id, hit.Id));
        }

        if (!HazardKinds.IsZone(kind))
        {
            // A strike lands within reach of the seat it was thrown at.
            Assert.Contains((seat.Id, 10f), world.Damaged);
            // Only Lightning also stuns the seat, for LightningStunTicks at magnitude 1.
            Assert.Equal(kind == HazardKinds.Lightning, world.Statuses.Contains((seat.Id, UnitEffect.Stun, HazardRunner.LightningStunTicks, 1f)));
            return;
        }

        // A zone stays on the ground and keeps hurting whoever stands in it on its pulse.
        var zone = Assert.Single(runner.Telegraphs);
        // A fresh creature with template 1 is placed at the zone's centre, so it stands inside the
        // zone.
        var victim = world.Creature(1, zone.X, zone.Z);
        // Runs ZonePulseTicks + 1 updates, inclusive of both ends, continuing from the landing
        // tick so at least one pulse falls inside.
        for (var end = tick + HazardRunner.ZonePulseTicks; tick <= end; tick++)
            runner.Update(tick, 0, active: true);
        // FrostPatch, and any zone not named here, maps to Slow.
        var effect = kind switch { HazardKinds.BurningGround => UnitEffect.Burn, HazardKinds.VenomFissure => UnitEffect.Poison, _ => UnitEffect.Slow };
        Assert.Contains(world.Statuses, status => status.Id == victim.Id && status.Effect == effect);
        // Only on a FrostPatch must the creature record a hit of exactly 10.
        Assert.Equal(kind == HazardKinds.FrostPatch, world.Damaged.Contains((victim.Id, 10f)));
    }

    [Theory]
    [InlineData(AbilityKinds.Impale, true)]
    [InlineData(AbilityKinds.Volley, true)]
    [InlineData(AbilityKinds.DeathBurst, true)]
    [InlineData(HazardKinds.Meteor, true)]
    [InlineData(AbilityKinds.Pounce, false)]
    public void APilotStepsOutOfAWarnedDangerousTelegraph(string kind, bool dangerous)
    {
        var brain = new BotPilotBrain(new PilotKit { ClassId = "Warrior" }, PilotDifficulty.Hard);
        var telegraph = new ArenaTelegraph(1, kind, -4f, 0f, 4f, 0f, 1.5f, WarnedAtTick: 90, LandsAtTick: 130, EndsAtTick: 130);
        PilotView View(int tick) => new()
        {
            Tick = tick, Self = new PilotUnit(101, 0.5f, 0.5f, 100f, 100f), Telegraphs = [telegraph],
            ArenaHalfExtentX = 30f, ArenaHalfExtentZ = 30f, RallyX = 0.5f, RallyZ = 0.5f,
        };

        // Before its warning nobody reacts to a telegraph.
        Assert.Equal(PilotIntent.Idle, brain.Decide(View(80)));
        // Tick 100 falls after the warning at 90 and before the landing at 130.
        var intent = brain.Decide(View(100));
        if (!dangerous)
        {
            // Pounce is not treated as dangerous, and with no enemies in view the pilot stays
            // idle.
            Assert.Equal(PilotIntent.Idle, intent);
            return;
        }
        // A dangerous kind gives a destination outside the telegraph's shape.
        var (x, z) = Assert.NotNull(intent.MoveDestination);
        Assert.False(PilotHazardAvoidance.Contains(telegraph, x, z));
        // The move's z part points the same way as the destination lies from the pilot's z of 0.5.
        Assert.True(intent.MoveZ * (z - 0.5f) > 0f, "moves toward the escape point");
    }
}
