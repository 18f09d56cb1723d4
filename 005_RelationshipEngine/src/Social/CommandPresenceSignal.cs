/*
 * Turns a commander's presence into one support event for each nearby entity, allies first and
 * then neutrals. Every event has the commander as source and the same clamped strength as
 * magnitude. Apply passes the whole batch to the engine in a single RecordEvents call.
 */
using RelationshipEngine.Core;

namespace RelationshipEngine.Social;

public class CommandPresenceSignal : Signal, ISocialEventSignal
{
    public ulong CommanderId { get; }
    public ulong[] NearbyAllyIds { get; }
    public ulong[] NearbyNeutralIds { get; }
    public float PresenceStrength { get; }

    public CommandPresenceSignal(ulong commanderId, ulong[] nearbyAllyIds, ulong[] nearbyNeutralIds = null, float presenceStrength = 0.15f)
        : base(SignalType.CommandPresence)
    {
        CommanderId = commanderId;
        NearbyAllyIds = nearbyAllyIds;
        NearbyNeutralIds = nearbyNeutralIds ?? Array.Empty<ulong>();
        // Strength is held to 0..1, so 1.4 becomes 1 and -0.2 becomes 0. Every event reuses this
        // value as its magnitude.
        PresenceStrength = Math.Clamp(presenceStrength, 0f, 1f);
    }

    public override ulong GetSourceId() => CommanderId;

    /// <summary>
    /// There is no single target, because the recipients exist only as the targets of the
    /// individual events.
    /// </summary>
    public override ulong? GetTargetId() => null;

    public override void Apply(ISocialRelationshipEngine engine)
    {
        engine.RecordEvents(ToSocialEvents());
    }

    public IReadOnlyList<SocialEventContext> ToSocialEvents()
    {
        // The array is sized to both lists so the two loops fill it without gaps. For example, 3
        // allies and 2 neutrals give 5 events: indices 0-2 are allies and 3-4 are neutrals.
        var events = new SocialEventContext[NearbyAllyIds.Length + NearbyNeutralIds.Length];
        var i = 0;
        for (var j = 0; j < NearbyAllyIds.Length; j++)
            events[i++] = CreateEvent(NearbyAllyIds[j]);
        for (var j = 0; j < NearbyNeutralIds.Length; j++)
            events[i++] = CreateEvent(NearbyNeutralIds[j]);
        return events;
    }

    private SocialEventContext CreateEvent(ulong targetId) => new()
    {
        ProfileKey = "CommandPresence",
        SourceId = CommanderId,
        TargetId = targetId,
        Magnitude = PresenceStrength,
        Tags = SocialEventTag.Public | SocialEventTag.Support,
        Reason = "command presence",
        LegacySignalType = Type
    };
}
