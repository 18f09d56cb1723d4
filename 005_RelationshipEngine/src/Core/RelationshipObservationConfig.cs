namespace RelationshipEngine.Core;

/// <summary>Configures bounded observation history and change detection.</summary>
public sealed class RelationshipObservationConfig
{
    /// <summary>
    /// Shallow copy; every member is a value type.
    /// </summary>
    public RelationshipObservationConfig Clone() => (RelationshipObservationConfig)MemberwiseClone();

    /// <summary>Recent state-history entries retained per relationship.</summary>
    public int StateHistoryCapacity { get; set; } = 50;

    /// <summary>Recent delta/change entries retained per relationship.</summary>
    public int RecentChangeCapacity { get; set; } = 24;

    /// <summary>Minimum threat delta used to mark notable relationship changes.</summary>
    public float ObservableThreatEpsilon { get; set; } = 0.0005f;

    /// <summary>Minimum threat delta used to publish threat-changed observer snapshots.</summary>
    public float BroadcastThreatEpsilon { get; set; } = 0.001f;
}
