/*
 * Shared studio session constants: a protocol version, the names of the launch environment
 * variables, a flags set of capabilities with engine-name combinations, and an instance lifecycle
 * state.
 */
using System;

namespace TalvoVia;

public static class StudioProtocol
{
    public const int ProtocolVersion = 1;
}

public static class StudioLaunchEnvironment
{
    public const string PipeName = "SYSADEX_STUDIO_PIPE";
    public const string SessionToken = "SYSADEX_STUDIO_TOKEN";
    public const string ProjectRoot = "SYSADEX_STUDIO_PROJECT_ROOT";
}

[Flags]
public enum StudioCapability
{
    None = 0,
    Health = 1 << 0,
    Logs = 1 << 1,
    Reload = 1 << 2,
    Capture = 1 << 3,
    ActiveRoom = 1 << 4,
    Scenario = 1 << 5,
    Metrics = 1 << 6,
    SpriteReview = 1 << 7,
    Instances = 1 << 8,
    // The engine's names for the same capabilities.
    PlayOwned = Health | Reload | ActiveRoom,
    RuntimeLogs = Logs,
    RuntimeInspect = Capture | Instances | SpriteReview,
    ReadSnapshot = ActiveRoom | Metrics,
    ReadLogs = Logs,
    GetDiagnostics = Health,
    RenderScenario = Scenario
}

public enum StudioInstanceLifecycleState
{
    Active = 0,
    PendingDestroy = 1
}
