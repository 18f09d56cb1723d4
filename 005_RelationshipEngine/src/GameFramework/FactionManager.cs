using RelationshipEngine.Core;
using RelationshipEngine.Social;

namespace RelationshipEngine.GameFramework;

/// <summary>
/// Defines a faction with its default relationships.
/// </summary>
public class FactionDefinition
{
    public int Id { get; }
    public string Name { get; }
    public Dictionary<int, RelationshipStateType> DefaultStances { get; } = new();
    public string DisplayColor { get; }

    public FactionDefinition(int id, string name, string displayColor = "#888888")
    {
        Id = id;
        Name = name;
        DisplayColor = displayColor;
    }

    /// <summary>
    /// Sets the default stance towards another faction.
    /// </summary>
    public FactionDefinition SetDefaultStance(int otherFactionId, RelationshipStateType stance)
    {
        DefaultStances[otherFactionId] = stance;
        return this;
    }

    /// <summary>
    /// Gets the default stance towards another faction. Returns Neutral if not defined.
    /// </summary>
    public RelationshipStateType GetDefaultStance(int otherFactionId)
    {
        // A faction is always Ally to itself, even if DefaultStances holds an entry for its own
        // id.
        if (otherFactionId == Id)
            return RelationshipStateType.Ally;

        // Stances are one-directional. A faction that lists no stance toward another falls back to
        // Neutral, so each side must set its own entry.
        return DefaultStances.TryGetValue(otherFactionId, out var stance) 
            ? stance 
            : RelationshipStateType.Neutral;
    }
}

/// <summary>
/// Manages faction relationships and entity faction assignments.
/// Faction changes require explicit signals (AI never switches without being told).
/// </summary>
public class FactionManager
{
    private readonly ISocialRelationshipEngine _engine;
    private readonly EntityLifecycleManager _entityManager;
    private readonly Dictionary<int, FactionDefinition> _factions = new();

    // Standard faction IDs
    public const int PlayerFactionId = 1;
    /// <summary>
    /// Gaia and Neutral share id 0, which is also EntityRecord's default FactionId. Once Gaia is
    /// registered, entities that were never assigned a faction behave as Gaia.
    /// </summary>
    public const int EnemyFactionId = 2;
    public const int GaiaFactionId = 0; // Neutral faction for wildlife
    public const int NeutralFactionId = 0; // Alias for neutral wildlife
    public const int GreenFactionId = 3;
    public const int CyanFactionId = 4;
    public const int GoldFactionId = 5;
    /// <summary>
    /// Gold and Orange share id 5, so either name addresses the same definition.
    /// </summary>
    public const int OrangeFactionId = 5; // Alias for gold/orange

    public FactionManager(ISocialRelationshipEngine engine, EntityLifecycleManager entityManager)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        // The spawn handler subscribed next is never detached. Each entity spawned from now on
        // gets relationships built from the factions registered at that moment.
        _entityManager = entityManager ?? throw new ArgumentNullException(nameof(entityManager));

        // Subscribe to entity spawned to initialize relationships
        _entityManager.OnEntitySpawned += OnEntitySpawned;
    }

    /// <summary>
    /// Registers a faction definition.
    /// </summary>
    public void RegisterFaction(FactionDefinition faction)
    {
        if (faction == null) throw new ArgumentNullException(nameof(faction));
        // Registering an id that already exists replaces the earlier definition without warning.
        _factions[faction.Id] = faction;
    }

    /// <summary>
    /// Gets a faction by ID.
    /// </summary>
    public FactionDefinition? GetFaction(int id)
    {
        return _factions.TryGetValue(id, out var faction) ? faction : null;
    }

    /// <summary>
    /// Gets all registered factions.
    /// </summary>
    public IEnumerable<FactionDefinition> GetAll()
    {
        // This returns the live value collection. Registering or clearing factions while a caller
        // enumerates it throws.
        return _factions.Values;
    }

    /// <summary>
    /// Sets up a basic two-faction system (Blue vs Red) plus neutral wildlife.
    /// </summary>
    public void SetupDefaultFactions()
    {
        // Any previously registered factions, including custom ones, are dropped before the
        // defaults go in.
        _factions.Clear();

        var playerFaction = new FactionDefinition(PlayerFactionId, "Blue", "#0000FF")
            .SetDefaultStance(EnemyFactionId, RelationshipStateType.Hostile)
            .SetDefaultStance(GaiaFactionId, RelationshipStateType.Neutral);

        var enemyFaction = new FactionDefinition(EnemyFactionId, "Red", "#FF0000")
            .SetDefaultStance(PlayerFactionId, RelationshipStateType.Hostile)
            .SetDefaultStance(GaiaFactionId, RelationshipStateType.Neutral);

        var gaiaFaction = new FactionDefinition(GaiaFactionId, "Gaia", "#888888")
            .SetDefaultStance(PlayerFactionId, RelationshipStateType.Neutral)
            .SetDefaultStance(EnemyFactionId, RelationshipStateType.Neutral);

        RegisterFaction(playerFaction);
        RegisterFaction(enemyFaction);
        RegisterFaction(gaiaFaction);
    }

    /// <summary>
    /// Sets up a sandbox system: Blue (player), Red, Green, Cyan, Orange (AI) and Gaia (wildlife).
    /// Red, Cyan and Orange attack the player; Cyan and Orange are allied; Green and Gaia are neutral to all.
    /// </summary>
    public void SetupSandboxFactions()
    {
        // Any previously registered factions, including custom ones, are dropped before the
        // sandbox set goes in.
        _factions.Clear();

        // Blue - Player faction
        var blueFaction = new FactionDefinition(PlayerFactionId, "Blue", "#0000FF")
            .SetDefaultStance(EnemyFactionId, RelationshipStateType.Hostile)  // Red is hostile
            .SetDefaultStance(CyanFactionId, RelationshipStateType.Hostile)   // Cyan is hostile
            .SetDefaultStance(GoldFactionId, RelationshipStateType.Hostile)   // Gold is hostile
            .SetDefaultStance(GreenFactionId, RelationshipStateType.Neutral)  // Green is neutral
            .SetDefaultStance(GaiaFactionId, RelationshipStateType.Neutral);

        // Red - AI faction
        var redFaction = new FactionDefinition(EnemyFactionId, "Red", "#FF0000")
            .SetDefaultStance(PlayerFactionId, RelationshipStateType.Hostile)  // Blue is hostile
            .SetDefaultStance(CyanFactionId, RelationshipStateType.Hostile)    // Cyan is hostile
            .SetDefaultStance(GoldFactionId, RelationshipStateType.Hostile)    // Gold is hostile
            .SetDefaultStance(GreenFactionId, RelationshipStateType.Neutral)   // Green is neutral
            .SetDefaultStance(GaiaFactionId, RelationshipStateType.Neutral);

        // Green - Minor faction (neutral to all)
        var greenFaction = new FactionDefinition(GreenFactionId, "Green", "#22AA44")
            .SetDefaultStance(PlayerFactionId, RelationshipStateType.Neutral)  // Blue neutral
            .SetDefaultStance(EnemyFactionId, RelationshipStateType.Neutral)   // Red neutral
            .SetDefaultStance(CyanFactionId, RelationshipStateType.Neutral)    // Cyan neutral
            .SetDefaultStance(GoldFactionId, RelationshipStateType.Neutral)    // Gold neutral
            .SetDefaultStance(GaiaFactionId, RelationshipStateType.Neutral);

        // Cyan - AI faction (hostile to Blue and Red, allied with Gold)
        var cyanFaction = new FactionDefinition(CyanFactionId, "Cyan", "#00BCD4")
            .SetDefaultStance(PlayerFactionId, RelationshipStateType.Hostile)  // Blue hostile
            .SetDefaultStance(EnemyFactionId, RelationshipStateType.Hostile)   // Red hostile
            .SetDefaultStance(GoldFactionId, RelationshipStateType.Ally)       // Gold allied
            .SetDefaultStance(GreenFactionId, RelationshipStateType.Neutral)   // Green neutral
            .SetDefaultStance(GaiaFactionId, RelationshipStateType.Neutral);

        // Gold - AI faction (hostile to Blue and Red, allied with Cyan)
        var goldFaction = new FactionDefinition(GoldFactionId, "Orange", "#F08C29")
            .SetDefaultStance(PlayerFactionId, RelationshipStateType.Hostile)  // Blue hostile
            .SetDefaultStance(EnemyFactionId, RelationshipStateType.Hostile)   // Red hostile
            .SetDefaultStance(CyanFactionId, RelationshipStateType.Ally)       // Cyan allied
            .SetDefaultStance(GreenFactionId, RelationshipStateType.Neutral)   // Green neutral
            .SetDefaultStance(GaiaFactionId, RelationshipStateType.Neutral);

        // Gaia - Wildlife faction
        var gaiaFaction = new FactionDefinition(GaiaFactionId, "Gaia", "#888888")
            .SetDefaultStance(PlayerFactionId, RelationshipStateType.Neutral)
            .SetDefaultStance(EnemyFactionId, RelationshipStateType.Neutral)
            .SetDefaultStance(GreenFactionId, RelationshipStateType.Neutral)
            .SetDefaultStance(CyanFactionId, RelationshipStateType.Neutral)
            .SetDefaultStance(GoldFactionId, RelationshipStateType.Neutral);

        // Registration order does not matter, because definitions are keyed by id and looked up
        // lazily.
        RegisterFaction(blueFaction);
        RegisterFaction(redFaction);
        RegisterFaction(greenFaction);
        RegisterFaction(cyanFaction);
        RegisterFaction(goldFaction);
        RegisterFaction(gaiaFaction);
    }

    /// <summary>
    /// Initializes relationships for an entity based on its faction.
    /// </summary>
    public void InitializeRelationshipsForEntity(EntityRecord entity)
    {
        var faction = GetFaction(entity.FactionId);
        // An entity whose faction is unregistered gets no relationships at all, in either
        // direction.
        if (faction == null) return;

        // Both directions for every pair are collected so the engine receives a single batch.
        // Example: with 3 other live entities, 6 definitions are sent.
        var newDefinitions = new List<RelationshipDefinition>();

        // Get all other entities and set relationships based on faction defaults
        var aliveEntities = _entityManager.GetAlive();

        foreach (var other in aliveEntities)
        {
            // Skipped so that no self-relationship is defined.
            if (other.Id == entity.Id) continue;

            var otherFaction = GetFaction(other.FactionId);
            // Others in unregistered factions are skipped in both directions.
            if (otherFaction == null) continue;

            var entityToOtherStance = faction.GetDefaultStance(other.FactionId);
            newDefinitions.Add(new RelationshipDefinition(entity.Id, other.Id, entityToOtherStance));

            var otherToEntityStance = otherFaction.GetDefaultStance(entity.FactionId);
            newDefinitions.Add(new RelationshipDefinition(other.Id, entity.Id, otherToEntityStance));
        }

        // The engine is called even when no other live entity qualifies and the array is empty.
        _engine.DefineRelationships(newDefinitions.ToArray());
    }

    /// <summary>
    /// Gets the default stance between two factions.
    /// </summary>
    public RelationshipStateType GetDefaultStance(int fromFactionId, int toFactionId)
    {
        var faction = GetFaction(fromFactionId);
        // An unregistered source faction yields Neutral rather than null or an exception.
        return faction?.GetDefaultStance(toFactionId) ?? RelationshipStateType.Neutral;
    }

    /// <summary>
    /// Checks if two factions are hostile.
    /// </summary>
    public bool AreHostile(int factionId1, int factionId2)
    {
        var stance1 = GetDefaultStance(factionId1, factionId2);
        var stance2 = GetDefaultStance(factionId2, factionId1);

        // One hostile side is enough. If A is Hostile to B while B is Neutral to A, both
        // AreHostile(A, B) and AreHostile(B, A) return true.
        return stance1 == RelationshipStateType.Hostile
            || stance1 == RelationshipStateType.Rage
            || stance2 == RelationshipStateType.Hostile
            || stance2 == RelationshipStateType.Rage;
    }

    /// <summary>
    /// Checks if two factions are allied.
    /// </summary>
    public bool AreAllied(int factionId1, int factionId2)
    {
        // The same faction counts as allied without any lookup, even when it is unregistered.
        if (factionId1 == factionId2) return true;

        var stance1 = GetDefaultStance(factionId1, factionId2);
        var stance2 = GetDefaultStance(factionId2, factionId1);

        // Both directions must be Ally or Friendly. In the sandbox set this holds for Cyan with
        // Gold, but not for Green with anyone, since Green is only Neutral.
        return (stance1 == RelationshipStateType.Ally || stance1 == RelationshipStateType.Friendly)
            && (stance2 == RelationshipStateType.Ally || stance2 == RelationshipStateType.Friendly);
    }

    /// <summary>
    /// Attempts to change an entity's faction with proper signaling.
    /// Returns false if the change is not permitted under current loyalty rules.
    /// </summary>
    public bool ChangeFaction(EntityRecord entity, int newFactionId, FactionChangeReason reason, ulong? instigatorId = null)
    {
        // All checks run before any mutation, so a refused change leaves the entity, the engine
        // and the listeners untouched.
        if (!CanChangeFaction(entity, newFactionId, reason))
            return false;

        var oldFaction = entity.FactionId;
        // FactionId must be updated before the reinitialization, because that step reads the
        // entity's current faction.
        entity.FactionId = newFactionId;

        // Record the signal - this is when the engine "tells" agents about the change
        var signal = new FactionChangeSignal(entity.Id, oldFaction, newFactionId, reason, instigatorId);
        // The signal is recorded before relationships are realigned and before OnFactionChanged
        // fires.
        _engine.RecordSignal(signal);

        // Re-initialize relationships for this entity with new faction
        ReinitializeRelationshipsForEntity(entity, oldFaction);

        // Fire the faction changed event
        OnFactionChanged?.Invoke(entity, oldFaction, newFactionId, reason);

        return true;
    }

    /// <summary>
    /// Checks if an entity is allowed to change factions based on loyalty rules.
    /// </summary>
    public bool CanChangeFaction(EntityRecord entity, int newFactionId, FactionChangeReason reason)
    {
        // Asking to move to the current faction is refused, so ChangeFaction returns false rather
        // than re-signalling.
        if (entity.FactionId == newFactionId)
            return false; // No change needed

        // Locked loyalty never changes
        if (entity.Loyalty == FactionLoyalty.Locked)
            return false;

        // Check if forcibly locked to a specific faction
        if (entity.LockedToFactionId.HasValue && newFactionId != entity.LockedToFactionId.Value)
            return false;

        // Flexible loyalty can change with certain reasons
        if (entity.Loyalty == FactionLoyalty.Flexible)
        {
            // Only valuable reasons justify faction changes
            if (reason != FactionChangeReason.Control 
                && reason != FactionChangeReason.Opportunistic)
            {
                // A Flexible entity accepts only Control or Opportunistic. Loyalty values other
                // than Locked and Flexible pass with any reason, subject only to
                // LockedToFactionId.
                return false;
            }
        }

        // Reaching here means the entity is not Locked, LockedToFactionId (if set) matches the
        // target, and a Flexible entity has an accepted reason.
        return true;
    }

    /// <summary>
    /// Fired when an entity's faction changes.
    /// </summary>
    public event Action<EntityRecord, int, int, FactionChangeReason>? OnFactionChanged;

    private void ReinitializeRelationshipsForEntity(EntityRecord entity, int oldFactionId)
    {
        var newFaction = GetFaction(entity.FactionId);
        // If the new faction is unregistered, the entity's existing relationships are left as they
        // were, even though FactionId has already changed.
        if (newFaction == null) return;

        var aliveEntities = _entityManager.GetAlive();

        foreach (var other in aliveEntities)
        {
            if (other.Id == entity.Id) continue;

            var otherFaction = GetFaction(other.FactionId);
            if (otherFaction == null) continue;

            var entityToOtherStance = newFaction.GetDefaultStance(other.FactionId);
            // With the concrete engine, existing relationships are forced to the new default
            // stance. Any other engine implementation only gets a plain redefinition.
            if (_engine is SocialRelationshipEngine concrete)
                concrete.AlignRelationshipToState(entity.Id, other.Id, entityToOtherStance, "faction change", preservePersonalEscalation: false);
            else
                _engine.DefineRelationship(entity.Id, other.Id, entityToOtherStance);

            var otherToEntityStance = otherFaction.GetDefaultStance(entity.FactionId);
            if (_engine is SocialRelationshipEngine concrete2)
                concrete2.AlignRelationshipToState(other.Id, entity.Id, otherToEntityStance, "faction change", preservePersonalEscalation: false);
            else
                _engine.DefineRelationship(other.Id, entity.Id, otherToEntityStance);
        }
    }

    private void OnEntitySpawned(EntityRecord entity)
    {
        // This runs for every spawn, so faction definitions must be registered before entities
        // spawn in order to receive relationships.
        InitializeRelationshipsForEntity(entity);
    }

    /// <summary>
    /// Clears all faction definitions.
    /// </summary>
    public void Clear()
    {
        // Only faction definitions are cleared. Relationships already defined in the engine
        // remain.
        _factions.Clear();
    }
}
