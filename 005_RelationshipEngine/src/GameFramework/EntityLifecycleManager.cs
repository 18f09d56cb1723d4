using System;
using System.Collections.Generic;
using RelationshipEngine.Core;
using RelationshipEngine.GameFramework;
using RelationshipEngine.Social;

namespace RelationshipEngine.GameFramework;

/// <summary>
/// Manages entity lifecycle for the engine.
/// </summary>
public class EntityLifecycleManager
{
    private readonly Core.ISocialRelationshipEngine _engine;
    private readonly TimeProvider _timeProvider;
    private readonly Dictionary<ulong, EntityRecord> _entities = new();
    private ulong _nextId = 1;

    /// <summary>Called when an entity changes lifecycle state</summary>
    public event Action<EntityRecord, LifecycleState, LifecycleState>? OnLifecycleChange;
    
    /// <summary>Called when an entity spawns</summary>
    public event Action<EntityRecord>? OnEntitySpawned;
    
    /// <summary>Called when an entity dies</summary>
    public event Action<EntityRecord, ulong>? OnEntityDeath;
    
    /// <summary>Called when an entity is removed</summary>
    public event Action<EntityRecord>? OnEntityRemoved;

    public EntityLifecycleManager(Core.ISocialRelationshipEngine engine, TimeProvider? timeProvider = null)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Get the underlying relationship engine.
    /// </summary>
    public Core.ISocialRelationshipEngine Engine => _engine;

    /// <summary>
    /// Spawn a new entity.
    /// </summary>
    public EntityRecord Spawn(
        string name = "",
        string entityType = "unit",
        int factionId = 0)
    {
        // The counter stops at ulong.MaxValue instead of wrapping. Once that final ID is in use,
        // automatic spawning throws.
        if (_nextId == ulong.MaxValue && _entities.ContainsKey(ulong.MaxValue))
            throw new InvalidOperationException("No entity IDs are available.");

        var id = _nextId;
        // Stays at MaxValue after issuing it, so the check above rejects the next automatic spawn.
        if (_nextId < ulong.MaxValue)
            _nextId++;

        return Spawn(id, name, entityType, factionId);
    }

    /// <summary>
    /// Spawn an entity with a specific ID.
    /// </summary>
    public EntityRecord Spawn(
        ulong id,
        string name = "",
        string entityType = "unit",
        int factionId = 0)
    {
        // Only IDs still in the dictionary count as duplicates. An ID freed by Remove can be
        // spawned again.
        if (_entities.ContainsKey(id))
            throw new InvalidOperationException($"An entity with ID {id} is already registered.");

        var entity = new EntityRecord(id, name, entityType, _timeProvider)
        {
            FactionId = factionId,
            Lifecycle = LifecycleState.Spawned
        };

        _entities[id] = entity;
        // An explicit ID at or above the counter moves the counter past it, so later automatic IDs
        // do not collide with it. Lower explicit IDs leave the counter as it is.
        if (id >= _nextId && id < ulong.MaxValue)
            _nextId = id + 1;

        // Spawner 0 means the spawn signal has no target.
        _engine.RecordSignal(new SpawnSignal(id, 0, entityType, factionId));
        OnEntitySpawned?.Invoke(entity);

        return entity;
    }

    /// <summary>
    /// Get entity by ID.
    /// </summary>
    public EntityRecord? GetEntity(ulong id) =>
        _entities.TryGetValue(id, out var entity) ? entity : null;

    /// <summary>
    /// Get all entities.
    /// </summary>
    public IEnumerable<EntityRecord> GetAll() => _entities.Values;

    /// <summary>
    /// Get entities by lifecycle state.
    /// </summary>
    public IEnumerable<EntityRecord> GetByLifecycle(LifecycleState state)
    {
        foreach (var entity in _entities.Values)
        {
            if (entity.Lifecycle == state)
                yield return entity;
        }
    }

    /// <summary>
    /// Get entities by faction.
    /// </summary>
    public IEnumerable<EntityRecord> GetByFaction(int factionId)
    {
        foreach (var entity in _entities.Values)
        {
            if (entity.FactionId == factionId)
                yield return entity;
        }
    }

    /// <summary>
    /// Get living entities.
    /// </summary>
    public IEnumerable<EntityRecord> GetAlive()
    {
        foreach (var entity in _entities.Values)
        {
            if (entity.Lifecycle != LifecycleState.Dead 
                && entity.Lifecycle != LifecycleState.Cleanup
                && entity.Lifecycle != LifecycleState.Removed)
            {
                yield return entity;
            }
        }
    }

    /// <summary>
    /// Set entity lifecycle state.
    /// </summary>
    public void SetLifecycle(ulong entityId, LifecycleState newState)
    {
        if (_entities.TryGetValue(entityId, out var entity))
        {
            var oldState = entity.Lifecycle;
            // A repeated state is a no-op with no event. This path records no engine signal, so
            // setting Dead here skips the DeathSignal that Kill sends.
            if (oldState == newState)
                return;

            entity.SetLifecycle(newState);
            OnLifecycleChange?.Invoke(entity, oldState, newState);
        }
    }

    /// <summary>
    /// Mark entity as wounded.
    /// </summary>
    public void SetWounded(ulong entityId) =>
        SetLifecycle(entityId, LifecycleState.Wounded);

    /// <summary>
    /// Mark entity as critical.
    /// </summary>
    public void SetCritical(ulong entityId) =>
        SetLifecycle(entityId, LifecycleState.Critical);

    /// <summary>
    /// Mark entity as dead.
    /// </summary>
    public void Kill(ulong entityId, ulong killerId)
    {
        if (_entities.TryGetValue(entityId, out var entity))
        {
            // Kill does nothing once the entity is terminal, so the death signal and events fire
            // only once.
            if (entity.Lifecycle is LifecycleState.Dead or LifecycleState.Cleanup or LifecycleState.Removed)
                return;

            var oldState = entity.Lifecycle;
            entity.SetLifecycle(LifecycleState.Dead);
            // The signal is recorded before the events, so handlers see an engine that already
            // knows about the death.
            _engine.RecordSignal(new DeathSignal(killerId, entityId, "combat", entity.IsElite, entity.IsBoss));
            
            OnLifecycleChange?.Invoke(entity, oldState, LifecycleState.Dead);
            OnEntityDeath?.Invoke(entity, killerId);
        }
    }

    /// <summary>
    /// Start entity cleanup.
    /// </summary>
    public void StartCleanup(ulong entityId) =>
        SetLifecycle(entityId, LifecycleState.Cleanup);

    /// <summary>
    /// Remove entity from world.
    /// </summary>
    public void Remove(ulong entityId)
    {
        if (_entities.TryGetValue(entityId, out var entity))
        {
            // Holders of the record see Removed after it leaves the dictionary. No
            // lifecycle-change event is raised for this transition.
            entity.SetLifecycle(LifecycleState.Removed);
            _entities.Remove(entityId);
            _engine.RemoveEntity(entityId);
            OnEntityRemoved?.Invoke(entity);
        }
    }

    /// <summary>
    /// Record combat action between two entities.
    /// </summary>
    public void RecordAttack(ulong attackerId, ulong targetId, float damage, string weaponType = "melee", bool isCritical = false)
    {
        _engine.RecordSignal(new AttackSignal(attackerId, targetId, damage, weaponType, isCritical, false));
    }

    /// <summary>
    /// Record healing action between two entities.
    /// </summary>
    public void RecordHeal(ulong healerId, ulong targetId, float amount, string spellType = "heal", bool isOverheal = false)
    {
        _engine.RecordSignal(new HealSignal(healerId, targetId, amount, spellType, isOverheal));
    }

    /// <summary>
    /// Clear all entities.
    /// </summary>
    public void Clear()
    {
        // Resets automatic IDs to 1 and clears the engine. No removal or lifecycle events are
        // raised.
        _entities.Clear();
        _engine.Clear();
        _nextId = 1;
    }
}
