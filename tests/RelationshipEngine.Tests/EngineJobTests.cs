/*
 * Drives the social relationship engine through its public calls: defining relationships,
 * recording signals one at a time or in batches, advancing simulated time, querying views and
 * hints, and removing entities. RecordingObserver keeps each reported state change and processed
 * signal, so tests can check what the engine tells its subscribers. View fails the test when a
 * directed pair is missing and otherwise returns its view. A theory runs each signal type, paired
 * with the relationship it should move, through a fresh engine. The facts cover presets, the
 * builder, decay and memory, batch notification, filtering with bounded history, and snapshot
 * round trips.
 */
using RelationshipEngine;
using RelationshipEngine.Core;
using RelationshipEngine.Social;

namespace RelationshipEngineSpecs;

/// <summary>
/// Keeps only what the tests assert on: each state change as plain source, target, old and new
/// values, each processed signal, and a count of threat updates. Emotion changes are ignored.
/// </summary>
internal sealed class RecordingObserver : IRelationshipEngineObserver
{
    public readonly List<(ulong Source, ulong Target, RelationshipStateType From, RelationshipStateType To)> StateChanges = new();
    public readonly List<Signal> Signals = new();
    public int ThreatUpdates;
    public void OnEmotionChanged(RelationshipView r, EmotionalAffinity o, EmotionalAffinity n) { }
    public void OnThreatUpdated(RelationshipView r, float o, float n) => ThreatUpdates++;
    /// <summary>
    /// Copies the ids out of the view, so later assertions match on plain values.
    /// </summary>
    public void OnRelationshipChanged(RelationshipView r, RelationshipStateType o, RelationshipStateType n) => StateChanges.Add((r.SourceId, r.TargetId, o, n));
    public void OnSignalProcessed(Signal signal, ISocialRelationshipEngine engine) => Signals.Add(signal);
}

public class EngineJobTests
{
    /// <summary>
    /// Fails the test as soon as the directed pair source→target is missing. The null-forgiving
    /// return rests on that assertion, so callers can use the view without a null check.
    /// </summary>
    private static RelationshipView View(ISocialRelationshipReader engine, ulong source, ulong target)
    {
        Assert.True(engine.TryGetRelationship(source, target, out var view));
        return view!;
    }

    [Fact]
    public void ServerWavePreset_RunsTheGamesSocialLoop()
    {
        // The calls 009's RelationshipWorker makes, in its order.
        using var engine = new SocialRelationshipEngine(SocialRelationshipEnginePresets.CreateServerWave());
        engine.DefineRelationship(1, 2, RelationshipStateType.Hostile);
        engine.DefineRelationship(2, 1, RelationshipStateType.Hostile);
        engine.DefineRelationship(2, 3, RelationshipStateType.Ally);
        // Threat is read on 2→1, the attacked entity's view of its attacker, because that is the
        // view the attack below is expected to raise.
        float before = View(engine, 2, 1).Threat;

        engine.RecordSignal(new AttackSignal(1, 2, 15f, "melee"));
        // The threat check comes after both the signal and a 100 ms tick, the same order as one
        // step of a game loop.
        engine.Advance(TimeSpan.FromMilliseconds(100));

        Assert.True(View(engine, 2, 1).Threat > before);
        // Hints are directional and null means no personality. Entity 2 should attack its hostile
        // attacker 1, but toward ally 3 it should protect and not attack.
        Assert.True(engine.TryCalculateHint(2, 1, null, out var foe));
        Assert.True(foe.ShouldAttack());
        Assert.True(engine.TryCalculateHint(2, 3, null, out var friend));
        Assert.False(friend.ShouldAttack());
        Assert.True(friend.ShouldProtect());

        engine.RecordSignal(new DeathSignal(1, 2, "combat"));
        // Status is set on entity 2 and read back through 1's view of 2, so a view's Status
        // reflects its target's status.
        engine.UpdateEntityStatus(2, StatusTag.Dead);
        Assert.Equal(StatusTag.Dead, View(engine, 1, 2).Status);
        // Removal clears relationships on both sides of entity 2: 1→2 no longer exists, and no
        // hint can be computed from 2.
        engine.RemoveEntity(2);
        Assert.False(engine.HasRelationship(1, 2));
        Assert.False(engine.TryCalculateHint(2, 1, null, out _));
    }

    [Fact]
    public void Builder_BuildsAnEngineThatNotifiesItsSubscriber()
    {
        var observer = new RecordingObserver();
        // The narrative drama options and the recording observer go in through the builder.
        // OnEntityRemoved is a separate C# event, counted by the lambda below.
        using var engine = SocialRelationshipEngineBuilder.Create()
            .WithOptions(SocialRelationshipEnginePresets.CreateNarrativeDrama())
            .WithEventSubscriber(observer)
            .Build();
        int removed = 0;
        engine.OnEntityRemoved += _ => removed++;

        engine.DefineRelationship(7, 8, RelationshipStateType.Friendly);
        engine.RecordSignal(new GiftSignal(8, 7, "gold", 40f));
        engine.RemoveEntity(8);

        // Defining 7→8 as Friendly is itself reported as a state change to Friendly. The gift
        // counts as exactly one processed signal, and removing 8 raises OnEntityRemoved exactly
        // once.
        Assert.Contains(observer.StateChanges, c => c is { Source: 7, Target: 8, To: RelationshipStateType.Friendly });
        Assert.Single(observer.Signals);
        Assert.Equal(1, removed);
    }

    /// <summary>
    /// Each row pairs a signal with the directed relationship (source, target) expected to change.
    /// The direction depends on the signal: the attack by 1 on 2 is checked on 2→1, while
    /// DeathSignal(1, 2) and AllyNearbySignal(2, 1, …) are checked on 1→2.
    /// </summary>
    public static TheoryData<Signal, ulong, ulong> EverySignal() => new()
    {
        { new AttackSignal(1, 2, 30f, "sword", isCritical: true), 2, 1 },
        { new HealSignal(1, 2, 30f), 2, 1 },
        { new DeathSignal(1, 2), 1, 2 },
        { new ProximitySignal(2, 1, 2f, 3f, weaponDrawn: true), 2, 1 },
        { new AllyNearbySignal(2, 1, 3f), 1, 2 },
        { new CrowdControlSignal(1, 2, "stun", TimeSpan.FromSeconds(2)), 2, 1 },
        { new ProjectileFireSignal(1, 2, "arrow", 20f, 10f), 2, 1 },
        { new TerritoryEnterSignal(1, 2, "camp", "private", hasPermission: false), 2, 1 },
        { new ResourceTransferSignal(1, 2, "gold", 50f), 2, 1 },
        { new ResourceTransferSignal(1, 2, "gold", 50f, isVoluntary: false, isTheft: true), 2, 1 },
        { new BuffAppliedSignal(1, 2, "haste", true, TimeSpan.FromSeconds(5)), 2, 1 },
        { new FireDamageSignal(1, 2, 20f), 2, 1 },
        { new VirusExposureSignal(1, 2, 0.5f), 2, 1 },
        { new HealingPulseSignal(1, [2], 30f, isContinuous: true), 2, 1 },
        { new CommandPresenceSignal(1, [2]), 2, 1 },
        { new GiftSignal(1, 2, "gold", 50f), 2, 1 },
        { new IntimidateSignal(1, 2, isTaunt: true), 2, 1 },
        { new RescueSignal(1, 2, 3), 2, 1 },
        { new WitnessedHarmSignal(1, 3, 2, 30f), 2, 1 },
        { new ExplosionSignal(1, 2, 40f), 2, 1 },
    };

    [Theory]
    [MemberData(nameof(EverySignal))]
    public void EverySocialSignal_MovesTheRelationshipItConcerns(Signal signal, ulong source, ulong target)
    {
        using var engine = new SocialRelationshipEngine(SocialRelationshipEnginePresets.CreateActionCombat());
        // Only the pair under test is defined, as Neutral, which gives the before/after comparison
        // a baseline.
        engine.DefineRelationship(source, target, RelationshipStateType.Neutral);
        var before = View(engine, source, target).Metrics;

        engine.RecordSignal(signal);

        // Any change in any metric passes, so this checks which relationship a signal reaches, not
        // how far it moves it. The history count of 1 shows each signal is stored once, and the
        // signal must carry a non-empty Id after recording.
        Assert.NotEqual(before, View(engine, source, target).Metrics);
        Assert.Equal(1, engine.History.Count);
        Assert.NotEqual(Guid.Empty, signal.Id);
    }

    [Fact]
    public void V1Signals_ApplyThemselves()
    {
        using var engine = new SocialRelationshipEngine();
        engine.DefineRelationship(1, 2, RelationshipStateType.Neutral);
        // One batch holds three signals that apply themselves. Each lands in history, which gives
        // the count of 3 below.
        engine.RecordSignals([new SpawnSignal(5), new FactionChangeSignal(1, 1, 2, RelationshipEngine.GameFramework.FactionChangeReason.Manual),
            new StatusChangeSignal(2, StatusTag.Paralyzed)]);
        // Paralyzing entity 2 shows up in 1's view of 2, because a view's status comes from its
        // target.
        Assert.Equal(StatusTag.Paralyzed, View(engine, 1, 2).Status);
        Assert.Equal(3, engine.History.Count);
    }

    [Fact]
    public void Queries_SortRelationshipsByStateAndThreat()
    {
        using var engine = new SocialRelationshipEngine();
        engine.DefineRelationships([
            new RelationshipDefinition(1, 2, RelationshipStateType.Hostile),
            new RelationshipDefinition(1, 3, RelationshipStateType.Ally),
            new RelationshipDefinition(1, 4, RelationshipStateType.Suspicious),
            new RelationshipDefinition(5, 1, RelationshipStateType.Friendly)]);

        // Queries go by source entity. Entity 1 owns three relationships; 5→1 belongs to 5, so it
        // appears in no query on 1 but still counts toward the entity ids and the total of 4.
        Assert.Equal([2ul], engine.GetHostiles(1).Select(v => v.TargetId));
        Assert.Equal([3ul], engine.GetFriendlies(1).Select(v => v.TargetId));
        Assert.Equal([4ul], engine.GetSuspicious(1).Select(v => v.TargetId));
        // Threat ordering puts the hostile target 2 first among 1's relationships.
        Assert.Equal(2ul, engine.GetByThreat(1)[0].TargetId);
        Assert.Equal(3, engine.GetRelationships(1).Count);
        // Only sources are listed (1 and 5), not the targets 2, 3 and 4. The result is sorted here
        // because the test does not rely on its order.
        Assert.Equal([1ul, 5ul], engine.GetEntityIds().OrderBy(id => id));
        Assert.Equal(4, engine.GetTotalRelationshipCount());
        Assert.Equal(4, engine.GetStatsSnapshot().TotalRelationshipCount);
    }

    [Fact]
    public void Advance_DecaysIdleRelationshipsAndMemoryAmplifiesRepeats()
    {
        using var engine = new SocialRelationshipEngine(SocialRelationshipEnginePresets.CreateActionCombat());
        engine.DefineRelationship(1, 2, RelationshipStateType.Friendly);
        var start = View(engine, 1, 2).Metrics;
        // In this preset 29 s of idling leaves the metrics untouched, so decay waits longer than
        // that. A further 60 s brings Friendly down to Neutral.
        engine.Advance(TimeSpan.FromSeconds(29));
        Assert.Equal(start, View(engine, 1, 2).Metrics);
        engine.Advance(TimeSpan.FromSeconds(60));
        Assert.Equal(RelationshipStateType.Neutral, View(engine, 1, 2).State);

        using var drama = new SocialRelationshipEngine(SocialRelationshipEnginePresets.CreateNarrativeDrama());
        drama.DefineRelationship(2, 1, RelationshipStateType.Neutral);
        var gains = new List<float>();
        // Six identical heals from 1 to 2. Each gain in 2's bond toward 1 is measured on its own,
        // so the last gain can be compared with the first.
        for (int i = 0; i < 6; i++)
        {
            float before = View(drama, 2, 1).Bond;
            drama.RecordSignal(new HealSignal(1, 2, 20f));
            gains.Add(View(drama, 2, 1).Bond - before);
        }
        // Repeats are amplified: the sixth gain must exceed the first by more than 5%. The
        // snapshot holds six memory entries for the 2→1 relationship, one per heal.
        Assert.True(gains[^1] > gains[0] * 1.05f);
        Assert.Equal(6, drama.CreateSnapshot().Relationships.Single(r => r.SourceId == 2).MemoryEntries.Length);
    }

    [Fact]
    public void SignalBatch_ReportsEachRelationshipOnceFromFirstToFinalState()
    {
        using var engine = new SocialRelationshipEngine();
        var observer = new RecordingObserver();
        engine.Subscribe(observer);
        engine.DefineRelationship(2, 1, RelationshipStateType.Neutral);
        // Defining the relationship is itself reported, so the list is cleared to leave only the
        // batch's effect.
        observer.StateChanges.Clear();

        engine.RecordSignals([new AttackSignal(1, 2, 90f), new AttackSignal(1, 2, 90f), new AttackSignal(1, 2, 90f)]);

        // The batch yields exactly one change for 2→1, from its state before the batch (Neutral)
        // to its state after all three attacks, whatever it passed through in between. Each signal
        // is still reported on its own, giving 3.
        var change = Assert.Single(observer.StateChanges, c => c.Source == 2);
        Assert.Equal(RelationshipStateType.Neutral, change.From);
        Assert.Equal(View(engine, 2, 1).State, change.To);
        Assert.Equal(3, observer.Signals.Count);
    }

    [Fact]
    public void Pipeline_FilterBlocksAndHistoryRecordsOldestFirst()
    {
        // History keeps at most 2 signals, and the filter drops everything from source 9.
        using var engine = new SocialRelationshipEngine(new SocialRelationshipEngineOptions { MaxSignalHistory = 2 });
        engine.Filter.BlockSource(9);
        var blocked = new AttackSignal(9, 2, 50f);
        var a = new HealSignal(1, 2, 10f);
        var b = new HealSignal(3, 2, 10f);
        var c = new GiftSignal(1, 2, "gold", 10f);

        // The blocked attack never reaches the engine, so no 2→9 relationship appears. Of the
        // three accepted signals only the newest two, b and c, remain, listed oldest first.
        engine.RecordSignals([blocked, a, b, c]);

        Assert.False(engine.HasRelationship(2, 9));
        Assert.Equal([b, c], engine.History.GetAll());
        Assert.Equal([c], engine.History.GetRecent(1));
        // GetBySource(1) finds only c, because the other signal from 1, a, was evicted by the
        // capacity of 2.
        Assert.Equal([c], engine.History.GetBySource(1));
    }

    [Fact]
    public void Snapshot_RestoresTheSameStateIntoAnotherEngine()
    {
        using var engine = new SocialRelationshipEngine(SocialRelationshipEnginePresets.CreateNarrativeDrama());
        engine.DefineRelationship(1, 2, RelationshipStateType.Ally);
        // The batch involves pairs with no defined relationship, and 30 minutes of decay follow,
        // so the snapshot covers more than the one defined pair.
        engine.RecordSignals([new AttackSignal(2, 1, 60f), new HealSignal(1, 3, 40f), new DeathSignal(3, 4)]);
        engine.Advance(TimeSpan.FromMinutes(30));
        var snapshot = engine.CreateSnapshot();

        using var restored = new SocialRelationshipEngine(SocialRelationshipEnginePresets.CreateNarrativeDrama());
        // The target engine uses the same preset, so any difference in the copy comes from the
        // restore itself.
        restored.RestoreFromSnapshot(snapshot);
        var copy = restored.CreateSnapshot();

        Assert.Equal(snapshot.SimulationTime, copy.SimulationTime);
        Assert.Equal(snapshot.Relationships.Length, copy.Relationships.Length);
        // Both snapshots are sorted by (source, target), because relationship order is not assumed
        // to survive a round trip.
        foreach (var (x, y) in snapshot.Relationships.OrderBy(r => (r.SourceId, r.TargetId)).Zip(copy.Relationships.OrderBy(r => (r.SourceId, r.TargetId))))
        {
            // Record equality compares array members by reference, so the arrays are emptied for
            // the record comparison and then compared element by element below.
            Assert.Equal(x with { RecentChanges = [], StateHistory = [], MemoryEntries = [] }, y with { RecentChanges = [], StateHistory = [], MemoryEntries = [] });
            Assert.Equal(x.RecentChanges, y.RecentChanges);
            Assert.Equal(x.StateHistory, y.StateHistory);
            Assert.Equal(x.MemoryEntries, y.MemoryEntries);
        }
    }
}
