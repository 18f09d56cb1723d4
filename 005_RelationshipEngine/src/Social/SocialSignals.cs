/*
 * Wraps three kinds of game events as signals, each of which turns into exactly one social event
 * for the relationship engine. Apply hands the result of ToSocialEvents to RecordEvents. Each
 * event names a profile key, the source and target ids, and a magnitude derived from the signal's
 * data, along with tags and a reason string. The signal's own type is passed along as the legacy
 * type.
 */
using System;
using System.Collections.Generic;
using RelationshipEngine.Core;

namespace RelationshipEngine.Social;

/// <summary>
/// Signal indicating an ally is nearby.
/// </summary>
public class AllyNearbySignal : Signal, ISocialEventSignal
{
    public ulong EntityId { get; }
    public ulong AllyId { get; }
    public float Distance { get; }

    public AllyNearbySignal(ulong entityId, ulong allyId, float distance)
        : base(SignalType.AllyNearby)
    {
        EntityId = entityId;
        AllyId = allyId;
        Distance = distance;
    }

    public override ulong GetSourceId() => EntityId;
    public override ulong? GetTargetId() => AllyId;

    public override void Apply(RelationshipEngine.Core.ISocialRelationshipEngine engine) => engine.RecordEvents(ToSocialEvents());

    /// <summary>
    /// Closer allies give a larger magnitude, but the clamp keeps it within 0.02 to 0.2. Distance 9
    /// gives 0.1, any distance of 8 or less gives 0.2, and 10 or more gives 0.02. A negative
    /// distance also counts as very close.
    /// </summary>
    public IReadOnlyList<SocialEventContext> ToSocialEvents() => new[] { new SocialEventContext {
        ProfileKey = "AllyNearby", SourceId = EntityId, TargetId = AllyId,
        Magnitude = Math.Clamp((10f - Math.Min(10f, Distance)) / 10f, 0.02f, 0.2f),
        Tags = SocialEventTag.Support, Reason = "ally nearby", LegacySignalType = Type
    } };
}

/// <summary>
/// Signal indicating an attack event.
/// Combat may increase aggression or fear depending on personality.
/// </summary>
public class AttackSignal : Signal, ISocialEventSignal
{
    public ulong AttackerId { get; }
    public ulong VictimId { get; }
    public float Damage { get; }
    public string WeaponType { get; }
    public bool IsCritical { get; }
    public bool WasBlocked { get; }

    public AttackSignal(ulong attackerId, ulong victimId, float damage, string weaponType = "melee",
                       bool isCritical = false, bool wasBlocked = false)
        : base(SignalType.Attack)
    {
        AttackerId = attackerId;
        VictimId = victimId;
        Damage = damage;
        // A null weapon type falls back to melee, so the reason string is never built from null.
        WeaponType = weaponType ?? "melee";
        IsCritical = isCritical;
        WasBlocked = wasBlocked;
    }

    public override ulong GetSourceId() => AttackerId;
    public override ulong? GetTargetId() => VictimId;

    public override void Apply(RelationshipEngine.Core.ISocialRelationshipEngine engine) => engine.RecordEvents(ToSocialEvents());

    /// <summary>
    /// Damage of 100 or more reaches the full magnitude of 1; damage 40 gives 0.4, and negative
    /// damage gives 0. The critical and blocked flags combine, and with neither set the event
    /// carries no tags.
    /// </summary>
    public IReadOnlyList<SocialEventContext> ToSocialEvents() => new[] { new SocialEventContext {
        ProfileKey = "Attack", SourceId = AttackerId, TargetId = VictimId,
        Magnitude = Math.Clamp(Damage / 100f, 0f, 1f),
        Tags = (IsCritical ? SocialEventTag.Critical : 0) | (WasBlocked ? SocialEventTag.Blocked : 0),
        Reason = WeaponType + " attack", LegacySignalType = Type
    } };
}

/// <summary>
/// Signal indicating a buff or debuff was applied.
/// Beneficial buffs use the BuffApplied profile, others the CrowdControl profile.
/// </summary>
public class BuffAppliedSignal : Signal, ISocialEventSignal
{
    public ulong SourceId { get; }
    public ulong TargetId { get; }
    public string BuffName { get; }
    public bool IsBeneficial { get; }
    public TimeSpan Duration { get; }
    public float Intensity { get; }  // 0-1 scale of the buff's effect

    public BuffAppliedSignal(ulong sourceId, ulong targetId, string buffName, bool isBeneficial,
                            TimeSpan duration, float intensity = 1.0f)
        : base(SignalType.BuffApplied)
    {
        SourceId = sourceId;
        TargetId = targetId;
        BuffName = buffName ?? "buff";
        IsBeneficial = isBeneficial;
        Duration = duration;
        // Intensity is clamped once at construction, so the event magnitude is already within 0 to
        // 1.
        Intensity = Math.Clamp(intensity, 0f, 1f);
    }

    public override ulong GetSourceId() => SourceId;
    public override ulong? GetTargetId() => TargetId;

    public override void Apply(RelationshipEngine.Core.ISocialRelationshipEngine engine) => engine.RecordEvents(ToSocialEvents());

    /// <summary>
    /// Only beneficial buffs carry the Support tag; harmful ones go out with no tags.
    /// </summary>
    public IReadOnlyList<SocialEventContext> ToSocialEvents() => new[] { new SocialEventContext {
        ProfileKey = IsBeneficial ? "BuffApplied" : "CrowdControl", SourceId = SourceId, TargetId = TargetId,
        Magnitude = Intensity, Tags = IsBeneficial ? SocialEventTag.Support : 0,
        Reason = BuffName, LegacySignalType = Type
    } };
}
