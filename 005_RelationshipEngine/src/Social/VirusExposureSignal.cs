/*
 * Records exposure to a virus as one event from the source to the exposed target. The clamped
 * intensity is used as the magnitude.
 */
using RelationshipEngine.Core;

namespace RelationshipEngine.Social;

public class VirusExposureSignal(
    ulong sourceId,
    ulong targetId,
    float intensity,
    bool isContagious = true) : Signal(SignalType.VirusExposure), ISocialEventSignal
{
    public ulong SourceId { get; } = sourceId;
    public ulong TargetId { get; } = targetId;
    /// <summary>
    /// Intensity is held to 0..1 at construction, so 1.3 becomes 1 and the magnitude never exceeds
    /// 1.
    /// </summary>
    public float Intensity { get; } = Math.Clamp(intensity, 0f, 1f);
    public bool IsContagious { get; } = isContagious;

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
                ProfileKey = "VirusExposure",
                SourceId = SourceId,
                TargetId = TargetId,
                Magnitude = Intensity,
                Tags = IsContagious ? SocialEventTag.Continuous : SocialEventTag.None,
                Reason = "virus exposure",
                LegacySignalType = Type
            }
        ];
    }
}
