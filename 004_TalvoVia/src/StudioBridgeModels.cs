namespace TalvoVia;

/// <summary>One log line as the editor sees it.</summary>
public sealed record StudioLogEntry(DateTimeOffset Timestamp, StudioLogLevel Level, string Category, string Text);

/// <summary>The outcome of a game-side command such as a scenario.</summary>
public sealed record StudioBridgeResult(bool Success, object? Data = null, string? ErrorCode = null, string? Message = null);

/// <summary>A candidate image for a sprite review: PNG bytes in base 64 and their declared size.</summary>
public sealed record StudioSpriteReviewCandidate(string NodeId, string ImageBase64, uint Width, uint Height);

/// <summary>Shows one to four candidates in place of the sprites of the given scene instances.</summary>
public sealed record StudioSpriteReviewPresentRequest(
    string? StudyId, IReadOnlyCollection<string> InstanceIds, IReadOnlyList<StudioSpriteReviewCandidate> Candidates);

/// <summary>Selects a candidate by <see cref="Index"/> or, without one, steps by <see cref="Delta"/>.</summary>
public sealed record StudioSpriteReviewSelectRequest(int? Index = null, int Delta = 0);

/// <summary>The reviewer's decision: continue, promote or recommend-archive.</summary>
public sealed record StudioSpriteReviewDecisionRequest(string Action);

public sealed record StudioSpriteReviewStatus(
    string? StudyId,
    string? Room,
    int Selected,
    int Count,
    string? SelectedNodeId,
    IReadOnlyList<string> InstanceIds,
    StudioSpriteReviewDecisionRequest? Decision);
