/*
 * Records a rescue as one public support event from rescuer to rescued. The event grows with the
 * danger level, and the threat is kept only as its id inside the reason.
 */
using RelationshipEngine.Core;

namespace RelationshipEngine.Social;

public class RescueSignal(ulong rescuerId, ulong rescuedId, ulong threatId, float dangerLevel = 0.5f)
    : Signal(SignalType.Rescue), ISocialEventSignal
{
    public ulong RescuerId { get; } = rescuerId;
    public ulong RescuedId { get; } = rescuedId;
    public ulong ThreatId { get; } = threatId;
    /// <summary>
    /// Danger is clamped here so the event magnitude always stays within 0.3..0.7.
    /// </summary>
    public float DangerLevel { get; } = Math.Clamp(dangerLevel, 0f, 1f);

    public override ulong GetSourceId() => RescuerId;
    public override ulong? GetTargetId() => RescuedId;

    public override void Apply(ISocialRelationshipEngine engine)
    {
        engine.RecordEvents(ToSocialEvents());
    }

    public IReadOnlyList<SocialEventContext> ToSocialEvents()
    {
        return
        [
            new SocialEventContext
            {
                ProfileKey = "Rescue",
                SourceId = RescuerId,
                TargetId = RescuedId,
                Magnitude = 0.3f + DangerLevel * 0.4f,
                Tags = SocialEventTag.Public | SocialEventTag.Support,
                Reason = $"rescue from {ThreatId}",
                LegacySignalType = Type
            }
        ];
    }
}
