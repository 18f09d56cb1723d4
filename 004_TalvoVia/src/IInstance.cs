namespace TalvoVia;

/// <summary>
/// Read-only view of a runtime instance exposed to script-side logic, diagnostics, and the
/// deletion flow.
/// </summary>
public interface IInstance
{
    /// <summary>Logical render/update ordering slot.</summary>
    int Depth { get; }

    /// <summary>True once the instance has been flagged for removal by the engine.</summary>
    bool IsMarkedToBeDeleted { get; }

    /// <summary>True when collision resolution should consider this instance.</summary>
    bool HasCollision { get; }
}
