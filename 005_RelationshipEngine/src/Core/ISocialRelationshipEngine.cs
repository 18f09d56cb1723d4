/*
 * Declares the public contract of the relationship engine: configuration accessors, observer
 * subscription, relationship definition and seeding, event and signal recording, time advancement,
 * entity removal, and snapshot save and restore. Two members have default bodies built only on
 * other members of this interface, so implementers get batch definition and hint calculation
 * without writing them.
 */
using System.ComponentModel;
using RelationshipEngine.Social;

namespace RelationshipEngine.Core;

public interface ISocialRelationshipEngine : ISocialRelationshipReader
{
    SocialRelationshipEngineOptions Options { get; }

    SocialThreatConfig SocialThreatConfig { get; }

    DecayConfig DecayConfig { get; }

    IPersonalityProvider? PersonalityProvider { get; }

    MemoryConfig? MemoryConfig { get; }

    TickConfig TickConfig { get; }

    void Subscribe(IRelationshipEngineObserver observer);

    void Unsubscribe(IRelationshipEngineObserver observer);

    void DefineRelationship(ulong sourceId, ulong targetId, RelationshipStateType initial);

    /// <summary>
    /// Batch-defines relationships from a span of definitions.
    /// </summary>
    void DefineRelationships(ReadOnlySpan<RelationshipDefinition> definitions)
    {
        // Definitions are applied one at a time in span order, so a later entry for the same pair
        // is applied after an earlier one. An empty span does nothing.
        for (int i = 0; i < definitions.Length; i++)
        {
            RelationshipDefinition definition = definitions[i];
            DefineRelationship(definition.SourceId, definition.TargetId, definition.InitialState);
        }
    }

    void SetRelationshipMetrics(ulong sourceId, ulong targetId, SocialMetricVector metrics, string reason = "manual seed");

    void RecordEvent(SocialEventContext context);

    void RecordEvents(IReadOnlyList<SocialEventContext> contexts);

    void RecordSignal(Signal signal);

    void RecordSignals(IReadOnlyList<Signal> signals);

    [Obsolete("Use RecordSignals instead.")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    void RecordSignalsBatch(IReadOnlyList<Signal> signals);

    void Advance(TimeSpan delta);

    [Obsolete("Use Advance instead.")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    void Tick(TimeSpan delta);

    void RemoveEntity(ulong entityId);

    void Clear();

    void UpdateEntityStatus(ulong entityId, StatusTag newStatus);

    bool TryCalculateHint(ulong sourceId, ulong targetId, Personality? personality, out RelationshipBehaviorHint hint)
    {
        // The method fails both when the lookup reports no relationship and when it reports
        // success with a null view. In either case the hint is left at its default value.
        if (!TryGetRelationship(sourceId, targetId, out RelationshipView? relationship) || relationship == null)
        {
            hint = default;
            return false;
        }

        // A personality passed in by the caller takes priority. Otherwise the provider is asked
        // for the source's personality, and with no provider the calculator receives null.
        personality ??= PersonalityProvider?.GetPersonality(sourceId);
        hint = RelationshipBehaviorHintCalculator.Calculate(relationship, personality, Options.BehaviorHintConfig);
        return true;
    }

    EngineSnapshot CreateSnapshot();

    void RestoreFromSnapshot(EngineSnapshot snapshot);
}
