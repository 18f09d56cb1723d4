/*
 * Describes one witness seeing an attacker harm a victim, recorded as an aggressive event from
 * attacker to victim with that witness listed. A witness who is the attacker or the victim
 * produces no event. The signal's own target is the witness, but the event it emits targets the
 * victim.
 */
using RelationshipEngine.Core;

namespace RelationshipEngine.Social;

public sealed class WitnessedHarmSignal : Signal, ISocialEventSignal
{
    public ulong AttackerId { get; }
    public ulong VictimId { get; }
    public ulong WitnessId { get; }
    public float Damage { get; }
    public bool IsExplosive { get; }
    public bool IsFatal { get; }

    public WitnessedHarmSignal(
        ulong attackerId,
        ulong victimId,
        ulong witnessId,
        float damage,
        bool isExplosive = false,
        bool isFatal = false)
        : base(SignalType.WitnessedHarm)
    {
        AttackerId = attackerId;
        VictimId = victimId;
        WitnessId = witnessId;
        Damage = damage;
        IsExplosive = isExplosive;
        IsFatal = isFatal;
    }

    public override ulong GetSourceId() => AttackerId;
    public override ulong? GetTargetId() => WitnessId;

    public override void Apply(ISocialRelationshipEngine engine)
    {
        engine.RecordEvents(ToSocialEvents());
    }

    public IReadOnlyList<SocialEventContext> ToSocialEvents()
    {
        // Neither party to the harm is counted as its own onlooker, so these cases return an empty
        // batch.
        if (WitnessId == AttackerId || WitnessId == VictimId)
            return Array.Empty<SocialEventContext>();

        return
        [
            new SocialEventContext
            {
                ProfileKey = "WitnessedHarm",
                SourceId = AttackerId,
                TargetId = VictimId,
                WitnessIds = [WitnessId],
                Magnitude = Math.Clamp(Damage / 100f, 0.05f, 0.9f),
                Tags = (IsExplosive ? SocialEventTag.Explosive : SocialEventTag.None) |
                       (IsFatal ? SocialEventTag.Fatal : SocialEventTag.None) |
                       SocialEventTag.Aggressive,
                Reason = IsFatal ? "witnessed ally death" : "witnessed ally harm",
                LegacySignalType = Type
            }
        ];
    }
}
