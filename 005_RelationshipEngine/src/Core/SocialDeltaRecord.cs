/*
 * Immutable entry recording one social change: who was involved, the metric delta, and
 * before-and-after state, emotions and threat.
 */
using RelationshipEngine.Social;

namespace RelationshipEngine.Core;

/// <summary>
/// SubjectId alone is nullable; as a record, entries compare equal when every field matches.
/// </summary>
public sealed record SocialDeltaRecord(
    DateTime Timestamp,
    string ProfileKey,
    string Perspective,
    string Reason,
    ulong SourceId,
    ulong TargetId,
    ulong ActorId,
    ulong? SubjectId,
    SocialMetricVector Delta,
    RelationshipStateType OldState,
    RelationshipStateType NewState,
    EmotionalAffinity OldEmotions,
    EmotionalAffinity NewEmotions,
    float OldThreat,
    float NewThreat
);
