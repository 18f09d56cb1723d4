/*
 * Resolves attacks, ranged attacks, heals and crowd control between entities that it looks up
 * through an EntityLifecycleManager. Invalid input gives a failed result or false instead of an
 * exception. A successful attack or heal goes to the manager's RecordAttack or RecordHeal, which
 * sends a signal to the relationship engine, and only then does the matching event fire. Crowd
 * control sets a status flag on the target and sends a CrowdControlSignal straight to the engine.
 * Ranged attacks scale their damage by distance and then go through ResolveAttack. The options are
 * checked once in the constructor and read again on every call.
 */
using System;
using System.Collections.Generic;
using RelationshipEngine.Core;
using RelationshipEngine.GameFramework;
using RelationshipEngine.Social;

namespace RelationshipEngine.GameFramework;

/// <summary>
/// Combat resolution layer on top of RelationshipEngine.
/// </summary>
public class CombatResolver
{
    /// <summary>
    /// Used directly only for crowd-control signals and for listing hostiles.
    /// </summary>
    private readonly Core.ISocialRelationshipEngine _engine;
    /// <summary>
    /// Looks up entities and records attacks and heals.
    /// </summary>
    private readonly EntityLifecycleManager _entityManager;
    private readonly CombatResolverOptions _options;
    
    /// <summary>Called when attack resolves</summary>
    public event Action<EntityRecord, EntityRecord, float, bool>? OnAttackResolved;

    /// <summary>Called when heal resolves</summary>
    public event Action<EntityRecord, EntityRecord, float>? OnHealResolved;
    
    /// <summary>Called on crowd control</summary>
    public event Action<EntityRecord, EntityRecord, string, TimeSpan>? OnCrowdControlApplied;

    public CombatResolver(
        Core.ISocialRelationshipEngine engine, 
        EntityLifecycleManager entityManager,
        CombatResolverOptions? options = null)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _entityManager = entityManager ?? throw new ArgumentNullException(nameof(entityManager));
        // Default options give a critical chance of 0, so critical hits never happen unless a
        // chance is configured.
        _options = options ?? new CombatResolverOptions();
        // ArmorScale is both the numerator and part of the denominator of the armor formula, so
        // zero or a negative value could divide by zero or flip the sign of damage.
        if (!float.IsFinite(_options.ArmorScale) || _options.ArmorScale <= 0f)
            throw new ArgumentOutOfRangeException(nameof(options), "ArmorScale must be finite and greater than zero.");
        // Keeping falloff within 0..1 keeps the distance factor between 0 and 1 at maximum range.
        if (!float.IsFinite(_options.RangedDamageFalloff)
            || _options.RangedDamageFalloff < 0f
            || _options.RangedDamageFalloff > 1f)
            throw new ArgumentOutOfRangeException(nameof(options), "RangedDamageFalloff must be between 0 and 1.");
        if (!float.IsFinite(_options.MinimumRangedDamageMultiplier)
            || _options.MinimumRangedDamageMultiplier < 0f
            || _options.MinimumRangedDamageMultiplier > 1f)
            throw new ArgumentOutOfRangeException(nameof(options), "MinimumRangedDamageMultiplier must be between 0 and 1.");
    }

    /// <summary>
    /// Resolve an attack against a target.
    /// </summary>
    public AttackResult ResolveAttack(
        ulong attackerId, 
        ulong targetId, 
        float baseDamage,
        string weaponType = "melee",
        float targetArmor = 0)
    {
        var attacker = _entityManager.GetEntity(attackerId);
        var target = _entityManager.GetEntity(targetId);

        // The checks run in this order: existence, attacker state, target state, invulnerability,
        // then parameters. So an invulnerable target reports a block even when the damage value is
        // invalid.
        if (attacker == null || target == null)
        {
            return new AttackResult { Success = false, Reason = "Entity not found" };
        }

        if (!IsActionable(attacker))
            return new AttackResult { Success = false, Reason = "Attacker is unavailable" };

        if (!IsActionable(target))
            return new AttackResult { Success = false, Reason = "Target is dead" };

        // This is the only failure that sets WasBlocked.
        if ((target.Status & StatusTag.Invulnerable) != 0)
            return new AttackResult { Success = false, Reason = "Target is invulnerable", WasBlocked = true };

        // Armor must be above -ArmorScale so the denominator stays positive. Negative armor raises
        // damage: with scale 100 and armor -50 the factor is 100/50 = 2.
        if (!IsFiniteNonNegative(baseDamage) || !IsValidArmor(targetArmor))
            return new AttackResult { Success = false, Reason = "Invalid attack parameters" };

        // Example: scale 100 and armor 100 give 0.5, so 40 base damage becomes 20. Armor 0 gives a
        // factor of 1.
        var armorReduction = _options.ArmorScale / (_options.ArmorScale + targetArmor);
        var damage = baseDamage * armorReduction;
        // A factor above 1 can push a very large base damage to infinity.
        if (!float.IsFinite(damage))
            return new AttackResult { Success = false, Reason = "Invalid attack parameters" };

        // The roll happens only after validation, so rejected attacks never use the roll source.
        // The roll itself can throw (see NextRoll).
        var isCritical = ShouldResolveCriticalHit();
        if (isCritical)
            damage *= Math.Max(1f, _options.CriticalHitMultiplier);
        if (!float.IsFinite(damage))
            return new AttackResult { Success = false, Reason = "Invalid attack parameters" };

        // The damage recorded here is after armor and after the critical multiplier.
        _entityManager.RecordAttack(attackerId, targetId, damage, weaponType, isCritical);

        var result = new AttackResult
        {
            Success = true,
            Damage = damage,
            IsCritical = isCritical,
            WasBlocked = false
        };

        OnAttackResolved?.Invoke(attacker, target, damage, isCritical);
        return result;
    }

    /// <summary>
    /// When the chance is 0 the roll is skipped, so no roll source is needed and none can throw.
    /// With Random.Shared, a chance of 1 always hits because NextDouble stays below 1.
    /// </summary>
    private bool ShouldResolveCriticalHit()
    {
        var chance = Math.Clamp(_options.CriticalHitChance, 0f, 1f);
        return chance > 0 && _options.NextRoll() < chance;
    }

    /// <summary>
    /// Resolve a ranged attack with distance falloff.
    /// </summary>
    public AttackResult ResolveRangedAttack(
        ulong attackerId,
        ulong targetId,
        float baseDamage,
        float distance,
        float maxRange,
        float targetArmor = 0)
    {
        // A distance beyond maxRange is allowed; the minimum multiplier limits it. baseDamage is
        // not checked here, because ResolveAttack checks the scaled value.
        if (!IsFiniteNonNegative(distance) || !float.IsFinite(maxRange) || maxRange <= 0f)
            return new AttackResult { Success = false, Reason = "Invalid ranged attack parameters" };

        // Example: distance 30, range 60 and falloff 0.5 give 1 - 0.5 × 0.5 = 0.75. Distance 0
        // gives 1.
        var distanceFactor = 1f - (distance / maxRange) * _options.RangedDamageFalloff;
        // At distance 120 with range 60 the factor is 0, and the minimum of 0.5 applies instead.
        // With a factor of 0.75, 40 base damage becomes 30 before armor.
        var damage = baseDamage * Math.Max(_options.MinimumRangedDamageMultiplier, distanceFactor);

        // Entity checks happen only inside ResolveAttack, so bad ranged parameters are reported
        // before a missing entity is.
        return ResolveAttack(attackerId, targetId, damage, "ranged", targetArmor);
    }

    /// <summary>
    /// Resolve a heal action.
    /// </summary>
    public HealResult ResolveHeal(
        ulong healerId,
        ulong targetId,
        float amount,
        string spellType = "heal",
        bool isOverheal = false)
    {
        var healer = _entityManager.GetEntity(healerId);
        var target = _entityManager.GetEntity(targetId);

        if (healer == null || target == null)
        {
            return new HealResult { Success = false, Reason = "Entity not found" };
        }

        if (!IsActionable(healer))
            return new HealResult { Success = false, Reason = "Healer is unavailable" };

        // Unlike attacks, there is no invulnerability check for heals.
        if (!IsActionable(target))
            return new HealResult { Success = false, Reason = "Target is dead" };

        if (!IsFiniteNonNegative(amount))
            return new HealResult { Success = false, Reason = "Invalid heal amount" };

        // isOverheal is passed through as the caller gave it and is not computed from the target's
        // state.
        _entityManager.RecordHeal(healerId, targetId, amount, spellType, isOverheal);

        var result = new HealResult
        {
            Success = true,
            Amount = amount,
            IsOverheal = isOverheal
        };

        // The event carries neither the spell type nor the overheal flag.
        OnHealResolved?.Invoke(healer, target, amount);
        return result;
    }

    /// <summary>
    /// Apply crowd control effect.
    /// </summary>
    public bool ApplyCrowdControl(
        ulong sourceId,
        ulong targetId,
        string ccType,
        TimeSpan duration,
        float effectiveness = 1f)
    {
        var source = _entityManager.GetEntity(sourceId);
        var target = _entityManager.GetEntity(targetId);
        if (source == null || target == null)
            return false;
        if (!IsActionable(source) || !IsActionable(target))
            return false;
        // A zero duration is accepted, and effectiveness has no upper limit.
        if (duration < TimeSpan.Zero || !IsFiniteNonNegative(effectiveness))
            return false;

        if (string.IsNullOrWhiteSpace(ccType))
            return false;

        // Matching ignores case, but the trimmed text keeps its casing in the signal and the
        // event. For example, " Stun " is passed on as "Stun".
        var normalizedCcType = ccType.Trim();
        switch (normalizedCcType.ToLowerInvariant())
        {
            case "stun":
                // The flags are ORed, so existing statuses stay. This class neither tracks the
                // duration nor clears the flag.
                target.Status |= StatusTag.Paralyzed;
                break;
            case "freeze":
                target.Status |= StatusTag.Frozen;
                break;
            case "root":
                target.Status |= StatusTag.Immobilized;
                break;
            case "silence":
                target.Status |= StatusTag.Silenced;
                break;
            // An unknown type returns before any status change or signal.
            default:
                return false;
        }

        // The signal is recorded only after the status flag is set.
        var signal = new CrowdControlSignal(sourceId, targetId, normalizedCcType, duration, effectiveness);
        _engine.RecordSignal(signal);

        OnCrowdControlApplied?.Invoke(source, target, normalizedCcType, duration);
        return true;
    }

    /// <summary>
    /// Get all valid targets for an attacker (hostile, not dead, etc.)
    /// </summary>
    public IEnumerable<EntityRecord> GetValidTargets(ulong entityId)
    {
        // The method runs lazily, so the engine is asked for hostiles only when the result is
        // enumerated, and again on every enumeration.
        var hostiles = _engine.GetHostiles(entityId);
        foreach (var hostile in hostiles)
        {
            var entity = _entityManager.GetEntity(hostile.TargetId);
            // Hostiles that the manager no longer holds, that are dead-like or that are
            // invulnerable are skipped.
            if (entity != null && IsActionable(entity) && (entity.Status & StatusTag.Invulnerable) == 0)
                yield return entity;
        }
    }

    /// <summary>
    /// Every state except Dead, Cleanup and Removed counts, so Wounded and Critical entities can
    /// still act and be targeted.
    /// </summary>
    private static bool IsActionable(EntityRecord entity) =>
        entity.Lifecycle is not (LifecycleState.Dead or LifecycleState.Cleanup or LifecycleState.Removed);

    private static bool IsFiniteNonNegative(float value) => float.IsFinite(value) && value >= 0f;

    private bool IsValidArmor(float value) => float.IsFinite(value) && value > -_options.ArmorScale;
}

/// <summary>
/// On failure, only Success, Reason and sometimes WasBlocked are set, and Damage stays 0.
/// </summary>
public class AttackResult
{
    public bool Success { get; set; }
    public float Damage { get; set; }
    public bool IsCritical { get; set; }
    public bool WasBlocked { get; set; }
    public string? Reason { get; set; }
}

/// <summary>
/// On failure, Amount stays 0 and IsOverheal stays false.
/// </summary>
public class HealResult
{
    public bool Success { get; set; }
    public float Amount { get; set; }
    public bool IsOverheal { get; set; }
    public string? Reason { get; set; }
}

/// <summary>
/// Configuration for deterministic combat resolution.
/// Critical-hit chance should be fed by authoritative game/server RNG. Resolution fails closed
/// when critical chance is enabled, a roll source is required and none is provided.
/// </summary>
public sealed class CombatResolverOptions
{
    /// <summary>Probability of a critical hit, expressed as a clamped value from 0 through 1.</summary>
    public float CriticalHitChance { get; init; }

    /// <summary>Multiplier applied after armor reduction for critical hits. Minimum effective value is 1.</summary>
    public float CriticalHitMultiplier { get; init; } = 2f;

    /// <summary>Armor denominator offset. Must be finite and greater than zero.</summary>
    public float ArmorScale { get; init; } = 100f;

    /// <summary>Maximum ranged damage reduction applied at the maximum supplied range.</summary>
    public float RangedDamageFalloff { get; init; } = 0.5f;

    /// <summary>Lower clamp for distance-based ranged damage multiplication.</summary>
    public float MinimumRangedDamageMultiplier { get; init; } = 0.5f;
    /// <summary>
    /// The value is compared with the clamped chance. A value of 0 or less always crits whenever
    /// the chance is above 0.
    /// </summary>
    public Func<double>? RandomRollProvider { get; init; }
    /// <summary>
    /// When this is set and no provider is given, ResolveAttack and ResolveRangedAttack throw, but
    /// only once the critical chance is above 0.
    /// </summary>
    public bool RequireRandomRollProvider { get; init; }

    /// <summary>
    /// The order of sources is: the provider if set, else the exception if one is required, else
    /// Random.Shared.
    /// </summary>
    internal double NextRoll()
    {
        if (RandomRollProvider != null)
            return RandomRollProvider();
        if (RequireRandomRollProvider)
            throw new InvalidOperationException("A RandomRollProvider is required for deterministic critical-hit resolution.");
        return Random.Shared.NextDouble();
    }
}
