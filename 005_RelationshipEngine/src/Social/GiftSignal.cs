/*
 * Records a gift as one support event from giver to receiver. The resource type is the reason and
 * falls back to "gold" when null.
 */
using RelationshipEngine.Core;

namespace RelationshipEngine.Social;

public class GiftSignal(ulong giverId, ulong receiverId, string resourceType, float value)
    : Signal(SignalType.Gift), ISocialEventSignal
{
    public ulong GiverId { get; } = giverId;
    public ulong ReceiverId { get; } = receiverId;
    public string ResourceType { get; } = resourceType ?? "gold";
    public float Value { get; } = value;

    public override ulong GetSourceId() => GiverId;
    public override ulong? GetTargetId() => ReceiverId;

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
                ProfileKey = "Gift",
                SourceId = GiverId,
                TargetId = ReceiverId,
                Magnitude = Math.Clamp(Value / 100f, 0.05f, 0.5f),
                Tags = SocialEventTag.Support,
                Reason = ResourceType,
                LegacySignalType = Type
            }
        ];
    }
}
