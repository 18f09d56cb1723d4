/*
 * Treats entering owned territory without permission as trespass, emitting one public event of
 * fixed magnitude 0.25 from the entering entity to the owner. An owner id of 0 means the territory
 * has no owner. In that case the signal has no target and produces no events, and a permitted
 * entry also produces none.
 */
using RelationshipEngine.Core;

namespace RelationshipEngine.Social;

public class TerritoryEnterSignal(
    ulong entityId,
    ulong territoryOwnerId,
    string territoryId,
    string territoryType = "neutral",
    bool hasPermission = true) : Signal(SignalType.TerritoryEnter), ISocialEventSignal
{
    public ulong EntityId { get; } = entityId;
    public ulong TerritoryOwnerId { get; } = territoryOwnerId;
    public string TerritoryId { get; } = territoryId ?? string.Empty;
    public string TerritoryType { get; } = territoryType ?? "neutral";
    public bool HasPermission { get; } = hasPermission;

    public override ulong GetSourceId() => EntityId;
    /// <summary>
    /// This uses the same zero check as ToSocialEvents, so an unowned territory reports no target
    /// here and also yields no events.
    /// </summary>
    public override ulong? GetTargetId() => TerritoryOwnerId != 0 ? TerritoryOwnerId : null;

    public override void Apply(ISocialRelationshipEngine engine)
    {
        engine.RecordEvents(ToSocialEvents());
    }

    public IReadOnlyList<SocialEventContext> ToSocialEvents()
    {
        // Permitted entries and unowned territory return an empty list, so Apply hands the engine
        // an empty batch.
        if (TerritoryOwnerId == 0 || HasPermission)
            return Array.Empty<SocialEventContext>();

        return
        [
            new SocialEventContext
            {
                ProfileKey = "TerritoryEnter",
                SourceId = EntityId,
                TargetId = TerritoryOwnerId,
                Magnitude = 0.25f,
                Tags = SocialEventTag.Public,
                Reason = "trespass:" + TerritoryId + ":" + TerritoryType,
                LegacySignalType = Type
            }
        ];
    }
}
