using RelationshipEngine.Social;

namespace RelationshipEngine.GameFramework;

/// <summary>
/// Record of an entity in the game world.
/// </summary>
public class EntityRecord
{
    /// <summary>
    /// The clock is passed in so that spawn, death and status-change stamps can come from a
    /// controllable time source.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    public ulong Id { get; }
    public string Name { get; set; } = "";
    public string EntityType { get; set; } = "unit"; // "unit", "building", "projectile", "manager"
    /// <summary>
    /// Advisory lifecycle state. The host may choose to update this based on its own
    /// transition semantics (e.g., marking as Disabled or Removed).
    /// This is not interpreted by the social relationship engine.
    /// </summary>
    public LifecycleState Lifecycle { get; set; } = LifecycleState.Spawned;
    public StatusTag Status { get; set; } = StatusTag.Attackable;
    public int FactionId { get; set; } = 0; // 0 = neutral
    public FactionLoyalty Loyalty { get; set; } = FactionLoyalty.Locked; // AI never switches without signal
    public int? LockedToFactionId { get; set; } // For permanent switches
    public bool IsElite { get; set; }
    public bool IsBoss { get; set; }
    public DateTime SpawnTime { get; }
    public DateTime? DeathTime { get; set; }
    public DateTime LastStatusChange { get; set; }

    public EntityRecord(ulong id, string name = "", string entityType = "unit") : this(id, name, entityType, TimeProvider.System) { }

    public EntityRecord(ulong id, string name, string entityType, TimeProvider timeProvider)
    {
        // A null clock is rejected here, because every timestamp below is read from it.
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        Id = id;
        Name = name;
        EntityType = entityType;
        Lifecycle = LifecycleState.Spawned;
        Status = StatusTag.Attackable;
        FactionId = 0;
        Loyalty = FactionLoyalty.Locked;
        LockedToFactionId = null;
        IsElite = false;
        IsBoss = false;
        SpawnTime = _timeProvider.GetUtcNow().UtcDateTime;
        DeathTime = null;
        // A fresh record reports its last status change as the spawn instant.
        LastStatusChange = SpawnTime;
    }

    /// <summary>
    /// Updates the advisory lifecycle state. The host game/engine may choose to
    /// interpret this for its own transition semantics (e.g., Spawned → Active → Disabled → Removed).
    /// </summary>
    public void SetLifecycle(LifecycleState newState)
    {
        // The clock is read once, so LastStatusChange and DeathTime get the identical instant when
        // the new state is Dead.
        var now = _timeProvider.GetUtcNow().UtcDateTime;
        Lifecycle = newState;
        LastStatusChange = now;
        if (newState == LifecycleState.Dead)
        {
            DeathTime = now;
            // Dead is OR-ed into the existing tags, so other status bits survive. Moving to a
            // later non-Dead state clears neither this flag nor DeathTime.
            Status |= StatusTag.Dead;
        }
    }
}
