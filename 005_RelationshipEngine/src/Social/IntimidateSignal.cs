/*
 * Records an intimidation or taunt as one event from source to target. The clamped intensity is
 * used directly as the magnitude.
 */
using RelationshipEngine.Core;

namespace RelationshipEngine.Social;

public class IntimidateSignal(ulong sourceId, ulong targetId, float intensity = 0.3f, bool isTaunt = false)
    : Signal(SignalType.Intimidate), ISocialEventSignal
{
    public ulong SourceId { get; } = sourceId;
    public ulong TargetId { get; } = targetId;
    /// <summary>
    /// Intensity is clamped at construction, so the default 0.3 passes through unchanged and 1.5
    /// becomes 1.
    /// </summary>
    public float Intensity { get; } = Math.Clamp(intensity, 0f, 1f);
    public bool IsTaunt { get; } = isTaunt;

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
                ProfileKey = "Intimidate",
                SourceId = SourceId,
                TargetId = TargetId,
                Magnitude = Intensity,
                Tags = IsTaunt ? SocialEventTag.Aggressive : SocialEventTag.None,
                Reason = IsTaunt ? "taunt" : "intimidation",
                LegacySignalType = Type
            }
        ];
    }
}
