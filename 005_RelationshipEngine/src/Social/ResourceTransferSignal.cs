/*
 * Records a resource changing hands as one event. A normal transfer is a support event from giver
 * to receiver. A theft is recast under the "Attack" profile with the roles swapped, so the
 * receiver becomes the source and the giver the target.
 */
using RelationshipEngine.Core;

namespace RelationshipEngine.Social;

public class ResourceTransferSignal(
    ulong giverId,
    ulong receiverId,
    string resourceType,
    float amount,
    bool isVoluntary = true,
    bool isTheft = false)
    : Signal(SignalType.ResourceTransfer), ISocialEventSignal
{
    public ulong GiverId { get; } = giverId;
    public ulong ReceiverId { get; } = receiverId;
    public string ResourceType { get; } = resourceType ?? "gold";
    public float Amount { get; } = amount;
    public bool IsVoluntary { get; } = isVoluntary;
    public bool IsTheft { get; } = isTheft;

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
                ProfileKey = IsTheft ? "Attack" : "ResourceTransfer",
                SourceId = IsTheft ? ReceiverId : GiverId,
                TargetId = IsTheft ? GiverId : ReceiverId,
                Magnitude = IsTheft
                    ? Math.Clamp(Amount / 100f, 0.1f, 1f)
                    : Math.Clamp(Amount / 100f, 0.05f, 0.5f),
                Tags = IsTheft ? SocialEventTag.Theft : SocialEventTag.Support,
                Reason = IsTheft ? "theft:" + ResourceType : ResourceType,
                LegacySignalType = Type
            }
        ];
    }
}
