/*
 * Reports a shot as one public event from shooter to target. The projectile type is the reason and
 * falls back to "arrow" when null, and the expected damage sets the event's size.
 */
using RelationshipEngine.Core;

namespace RelationshipEngine.Social;

public class ProjectileFireSignal(
    ulong shooterId,
    ulong targetId,
    string projectileType,
    float expectedDamage,
    float distance) : Signal(SignalType.ProjectileFire), ISocialEventSignal
{
    public ulong ShooterId { get; } = shooterId;
    public ulong TargetId { get; } = targetId;
    public string ProjectileType { get; } = projectileType ?? "arrow";
    public float ExpectedDamage { get; } = expectedDamage;
    public float Distance { get; } = distance;

    public override ulong GetSourceId() => ShooterId;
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
                ProfileKey = "ProjectileFire",
                SourceId = ShooterId,
                TargetId = TargetId,
                Magnitude = Math.Clamp(ExpectedDamage / 100f, 0.05f, 0.4f),
                Tags = SocialEventTag.Public,
                Reason = ProjectileType,
                LegacySignalType = Type
            }
        ];
    }
}
