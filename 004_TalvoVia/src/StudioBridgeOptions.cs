using System.Security.Cryptography;

namespace TalvoVia;

/// <summary>
/// Caller-owned configuration for the local bridge. The host supplies the handler,
/// snapshot provider, and recent-log provider so the reusable TalvoVia package
/// remains independent of any particular project's concrete game/scene classes.
/// </summary>
public sealed class StudioBridgeOptions
{
    /// <summary>
    /// A constant, so it is fixed at build time and no host can override it per instance.
    /// </summary>
    public const int ProtocolVersion = 1;

    public string ProjectRoot { get; init; } = "";
    /// <summary>
    /// The process id keeps two running games from claiming the same pipe name.
    /// </summary>
    public string PipeName { get; init; } = $"sysadex-studio-{Environment.ProcessId}";
    /// <summary>
    /// 24 random bytes give a 48-character lowercase hex token; each process gets its own unless
    /// the host supplies one.
    /// </summary>
    public string SessionToken { get; init; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    /// <summary>
    /// One mebibyte, 1,048,576 bytes.
    /// </summary>
    public int MaxMessageBytes { get; init; } = 1024 * 1024;
    public TimeSpan CommandTimeout { get; init; } = TimeSpan.FromSeconds(10);
    public StudioCapability Capabilities { get; init; } = StudioCapability.ReadSnapshot |
        StudioCapability.ReadLogs | StudioCapability.GetDiagnostics | StudioCapability.RenderScenario;
    public int MaxLogEntriesPerRequest { get; init; } = 200;
    public Func<StudioScenarioRequest, StudioBridgeResult>? ScenarioHandler { get; init; }
    public Func<StudioRuntimeSnapshot>? SnapshotProvider { get; init; }
    public Func<int, IReadOnlyList<StudioLogEntry>>? LogProvider { get; init; }
    public Action<StudioLogEntry>? DiagnosticSink { get; init; }
}
