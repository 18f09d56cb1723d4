/*
 * Covers RelationshipEngine diagnostics and the game framework on top of it. The diagnostics are
 * the deterministic simulation reporter and narrator, the invariant evaluator and the balance
 * assessment. The framework parts are entity lifecycle, factions, combat resolution and threat
 * scoring. RunScene builds an action-combat engine with a neutral 1→2 relationship, runs one
 * repeated event (or two, one each way), and returns the traced report. InputFor turns such a
 * report into balance input. World wires an engine, an entity manager and a faction manager with
 * the default factions, for the framework tests.
 */
using RelationshipEngine.Core;
using RelationshipEngine.Diagnostics;
using RelationshipEngine.GameFramework;
using RelationshipEngine.Social;

namespace RelationshipEngineSpecs;

public class DiagnosticsJobTests
{
    private static SimulationTraceReport RunScene(string profileKey, int repetitions = 3, bool mutual = false)
    {
        var engine = new SocialRelationshipEngine(SocialRelationshipEnginePresets.CreateActionCombat());
        engine.DefineRelationship(1, 2, RelationshipStateType.Neutral);
        // Each step repeats one event `repetitions` times at 0.5 s intervals, with magnitude 0.8
        // and unit 3 as the only witness.
        DeterministicSimulationStep Step(ulong source, ulong target) => new(
            new SocialEventContext { ProfileKey = profileKey, SourceId = source, TargetId = target, Magnitude = 0.8f, WitnessIds = [3] },
            repetitions, IntervalSeconds: 0.5f);
        // The id formatter turns 1 into "unit1", and the analyst log uses those names.
        return new DeterministicSimulationReporter(id => $"unit{id}").Run(engine, mutual ? [Step(1, 2), Step(2, 1)] : [Step(1, 2)]);
    }

    private static BalanceAssessmentInput InputFor(SimulationTraceReport report, BalanceAssessmentProfile profile)
    {
        // Counts relationship-change trace entries per perspective.
        var perspectives = report.Trace.Where(t => t.Kind == SimulationTraceKind.RelationshipChange)
            .GroupBy(t => t.Perspective).ToDictionary(g => g.Key, g => g.Count());
        // The witness count of 1 matches the single witness given in each step.
        return new BalanceAssessmentInput(profile, report.InitialSnapshot, report.FinalSnapshot, perspectives,
            report.Result.AuthoredEventCount, perspectives.Values.Sum(), PotentialWitnessCount: 1);
    }

    [Fact]
    public void Reporter_TracesNarratesAndSignsARunDeterministically()
    {
        var first = RunScene("Attack");
        var second = RunScene("Attack");

        Assert.Equal(3, first.Result.AuthoredEventCount);
        Assert.Equal(75, first.Result.TotalTicks);
        Assert.Equal(SimulationTraceKind.RunStarted, first.Trace[0].Kind);
        Assert.Equal(SimulationTraceKind.RunCompleted, first.Trace[^1].Kind);
        Assert.Contains(first.AnalystLog, line => line.Contains("authored Attack from unit1") && line.Contains("unit3"));
        // The signature is a 64-character string. Identical runs must give identical signatures,
        // and changing only the repetition count must change it.
        Assert.Equal(64, first.Signature.Length);
        Assert.Equal(first.Signature, second.Signature);
        Assert.NotEqual(first.Signature, RunScene("Attack", 2).Signature);
        // Rebuilding the log from the trace alone must give the same lines.
        Assert.Equal(first.AnalystLog, new SimulationNarrator(id => $"unit{id}").Build(first.Trace));
    }

    [Fact]
    public void InvariantEvaluator_PassesALiveEngineAndFlagsABrokenSnapshot()
    {
        var report = RunScene("Attack");
        Assert.True(EngineInvariantEvaluator.Evaluate(report.FinalSnapshot).Passed);

        var edge = report.FinalSnapshot.Relationships[0];
        // The first edge gets Anger 2 and state Ally while its history is left as it was. The rest
        // of the edges follow, and the original edge is appended again, which creates a duplicate
        // and an extra edge.
        var broken = report.FinalSnapshot with
        {
            Relationships = [edge with { Metrics = edge.Metrics with { Anger = 2f }, State = RelationshipStateType.Ally }, .. report.FinalSnapshot.Relationships.Skip(1), edge]
        };
        var result = EngineInvariantEvaluator.Evaluate(broken);

        Assert.False(result.Passed);
        Assert.Equal(
            ["relationship.duplicate_edge", "relationship.metric.anger_out_of_range", "relationship.state_history_tail_mismatch", "stats.total_relationship_count_mismatch"],
            result.Violations.Select(v => v.RuleKey).Distinct().Order());
    }

    [Fact]
    public void BalanceEvaluator_TellsASupportSceneFromAFightJudgedAsSupport()
    {
        // Both scenes are judged against the Support profile: one heals, the other is a mutual
        // fight.
        var support = BalanceAssessmentEvaluator.Evaluate(InputFor(RunScene("Heal"), BalanceAssessmentProfile.Support));
        var fight = BalanceAssessmentEvaluator.Evaluate(InputFor(RunScene("Attack", mutual: true), BalanceAssessmentProfile.Support));

        Assert.DoesNotContain(support.Findings, f => f.Severity == BalanceFindingSeverity.Critical);
        Assert.Equal(BalanceAssessmentStatus.Alert, fight.Status);
        Assert.Contains(fight.Findings, f => f.Id == "hostility-freeze-saturation");
        // FindingCount must equal the length of the findings list.
        Assert.Equal(fight.Findings.Count, fight.FindingCount);
        Assert.NotEmpty(fight.TopRecommendations);
    }
}

public class GameFrameworkJobTests
{
    private static (SocialRelationshipEngine Engine, EntityLifecycleManager Entities, FactionManager Factions) World()
    {
        var engine = new SocialRelationshipEngine();
        var entities = new EntityLifecycleManager(engine);
        var factions = new FactionManager(engine, entities);
        factions.SetupDefaultFactions();
        return (engine, entities, factions);
    }

    [Fact]
    public void Lifecycle_SpawnsIntoFactionStancesAndRemovesFromTheEngine()
    {
        var (engine, entities, _) = World();
        // Spawning into factions sets the stances: blue sees red as hostile and blue2 as friendly.
        var blue = entities.Spawn("blue", factionId: FactionManager.PlayerFactionId);
        var red = entities.Spawn("red", factionId: FactionManager.EnemyFactionId);
        var ally = entities.Spawn("blue2", factionId: FactionManager.PlayerFactionId);

        Assert.Equal([red.Id], engine.GetHostiles(blue.Id).Select(v => v.TargetId));
        Assert.Equal([ally.Id], engine.GetFriendlies(blue.Id).Select(v => v.TargetId));

        // The killer's relationship toward the victim records the kill.
        entities.Kill(red.Id, blue.Id);
        Assert.Equal(LifecycleState.Dead, red.Lifecycle);
        Assert.DoesNotContain(red, entities.GetAlive());
        engine.TryGetRelationship(blue.Id, red.Id, out var killer);
        Assert.Equal(1, killer!.KillCount);

        // Removal clears the engine's relationships as well as the entity itself.
        entities.Remove(red.Id);
        Assert.False(engine.HasRelationship(blue.Id, red.Id));
        Assert.Null(entities.GetEntity(red.Id));
    }

    [Fact]
    public void ChangeFaction_RealignsEvenABetrayedRelationship()
    {
        var (engine, entities, factions) = World();
        var blue = entities.Spawn("blue", factionId: FactionManager.PlayerFactionId);
        var red = entities.Spawn("red", factionId: FactionManager.EnemyFactionId);
        // The 1→2 relationship is forced to Ally, then a heavy attack from red leaves blue's side
        // frozen.
        engine.DefineRelationship(blue.Id, red.Id, RelationshipStateType.Ally);
        engine.RecordSignal(new AttackSignal(red.Id, blue.Id, 80f));
        engine.TryGetRelationship(blue.Id, red.Id, out var hurt);
        Assert.True(hurt!.IsFrozen);

        // Manual is refused for red's starting loyalty. After becoming Flexible, red still refuses
        // Gratitude but accepts Control.
        Assert.False(factions.ChangeFaction(red, FactionManager.PlayerFactionId, FactionChangeReason.Manual));
        red.Loyalty = FactionLoyalty.Flexible;
        Assert.False(factions.ChangeFaction(red, FactionManager.PlayerFactionId, FactionChangeReason.Gratitude));
        Assert.True(factions.ChangeFaction(red, FactionManager.PlayerFactionId, FactionChangeReason.Control));

        engine.TryGetRelationship(blue.Id, red.Id, out var aligned);
        Assert.Equal(RelationshipStateType.Ally, aligned!.State);
        Assert.False(aligned.IsFrozen);
        // Realignment makes the pair allies again, clears the freeze, and records "faction change"
        // as the latest reason.
        Assert.Equal("faction change", aligned.RecentChanges[^1].Reason);
    }

    [Fact]
    public void CombatResolver_AppliesArmorAndCriticalsAndFeedsTheEngine()
    {
        var (engine, entities, _) = World();
        var blue = entities.Spawn("blue", factionId: FactionManager.PlayerFactionId);
        var red = entities.Spawn("red", factionId: FactionManager.EnemyFactionId);
        var resolver = new CombatResolver(engine, entities,
            new CombatResolverOptions { CriticalHitChance = 0.5f, RandomRollProvider = () => 0.1 });
        engine.TryGetRelationship(red.Id, blue.Id, out var before);

        var hit = resolver.ResolveAttack(blue.Id, red.Id, 30f, targetArmor: 50f);

        Assert.True(hit.Success && hit.IsCritical);
        // 30 base damage against 50 armor, as a critical, must come to 40, checked to 3 decimals.
        Assert.Equal(40f, hit.Damage, 3);
        engine.TryGetRelationship(red.Id, blue.Id, out var after);
        // The attack raises the target's count of hostile acts toward the attacker by one.
        Assert.Equal(before!.HostileActs + 1, after!.HostileActs);

        entities.Kill(red.Id, blue.Id);
        // Once red is dead, attacks fail with a reason, and blue has no valid targets left.
        Assert.Equal("Target is dead", resolver.ResolveAttack(blue.Id, red.Id, 30f).Reason);
        Assert.Empty(resolver.GetValidTargets(blue.Id));
    }

    [Fact]
    public void ThreatCalculator_RanksCloseVisibleKillersAboveDistantHiddenOnes()
    {
        var weights = ThreatProfile.Aggressive.GetWeights();
        var close = new ThreatComponents(0.6f, 0.2f, 0f, 0.3f, distance: 10f, killCount: 5, healthPercentage: 0.4f);
        // Both inputs share their first four components. close is 10 away with 5 kills. far is 90
        // away without line of sight.
        var far = new ThreatComponents(0.6f, 0.2f, 0f, 0.3f, distance: 90f, hasLineOfSight: false, healthPercentage: 0.4f);

        float closeThreat = ThreatCalculator.Calculate(close, weights);
        Assert.InRange(closeThreat, 0f, 1f);
        Assert.True(closeThreat > ThreatCalculator.Calculate(far, weights));
        // A distance of 25 out of a range of 100 gives 0.75.
        Assert.Equal(0.75f, ThreatCalculator.CalculatePositionFactor(25f, 100f));
        // Null components score 0 instead of throwing.
        Assert.Equal(0f, ThreatCalculator.Calculate(null!, weights));
    }
}
