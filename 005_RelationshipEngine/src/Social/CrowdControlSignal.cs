/*
 * Records a crowd-control effect as one social event from the caster to the affected entity.
 * Effectiveness is clamped to 0..1 at construction and then scaled down to a small magnitude. The
 * control type string becomes the event's reason, and a null type falls back to "stun".
 */
using RelationshipEngine.Core;

namespace RelationshipEngine.Social;

public class CrowdControlSignal(
    ulong sourceId,
    ulong targetId,
    string ccType,
    TimeSpan duration,
    float effectiveness = 1.0f)
    : Signal(SignalType.CrowdControl), ISocialEventSignal
{
    public ulong SourceId { get; } = sourceId;
    public ulong TargetId { get; } = targetId;
    public string CcType { get; } = ccType ?? "stun";
    public TimeSpan Duration { get; } = duration;
    public float Effectiveness { get; } = Math.Clamp(effectiveness, 0.0f, 1.0f);

    public override ulong GetSourceId() => SourceId;
    public override ulong? GetTargetId() => TargetId;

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
                ProfileKey = "CrowdControl",
                SourceId = SourceId,
                TargetId = TargetId,
                Magnitude = 0.1f * Effectiveness,
                Reason = CcType,
                LegacySignalType = Type
            }
        ];
    }
}
