using RelationshipEngine.Core;

namespace RelationshipEngine.Diagnostics;

/// <summary>
/// What a balance check is given: the scene's profile, the snapshots before and after it, and the
/// counts gathered while it ran (updates per perspective key such as "witnessToActor").
/// </summary>
public sealed record BalanceAssessmentInput(
    BalanceAssessmentProfile Profile,
    EngineSnapshot InitialSnapshot,
    EngineSnapshot FinalSnapshot,
    IReadOnlyDictionary<string, int> PerspectiveCounts,
    int AuthoredEvents,
    int RelationshipUpdates,
    int ChangedRelationships = 0,
    int PotentialWitnessCount = 0);

public sealed record BalanceFinding(
    string Id,
    BalanceFindingSeverity Severity,
    string Title,
    string Detail,
    string Recommendation);

public sealed record BalanceAssessment(
    BalanceAssessmentProfile Profile,
    BalanceAssessmentStatus Status,
    string Summary,
    int FindingCount,
    int CriticalCount,
    List<BalanceFinding> Findings,
    string[] TopRecommendations);
