/*
 * Turns fire damage into one event from source to target. Its magnitude is damage per 100 clamped
 * to 0..1, it is tagged Explosive only when IsExplosive is set, and the burn time is written into
 * the reason.
 */
using RelationshipEngine.Core;

namespace RelationshipEngine.Social;

public class FireDamageSignal(
    ulong sourceId,
    ulong targetId,
    float damage,
    float burnDuration = 3.0f,
    bool isExplosive = false) : Signal(SignalType.FireDamage), ISocialEventSignal
{
    public ulong SourceId { get; } = sourceId;
    public ulong TargetId { get; } = targetId;
    public float Damage { get; } = damage;
    public float BurnDuration { get; } = burnDuration;
    public bool IsExplosive { get; } = isExplosive;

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
                ProfileKey = "FireDamage",
                SourceId = SourceId,
                TargetId = TargetId,
                Magnitude = Math.Clamp(Damage / 100f, 0f, 1f),
                Tags = IsExplosive ? SocialEventTag.Explosive : SocialEventTag.None,
                Reason = $"fire {BurnDuration:0.##}s",
                LegacySignalType = Type
            }
        ];
    }
}
