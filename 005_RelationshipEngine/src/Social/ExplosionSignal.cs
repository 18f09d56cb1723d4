/*
 * Captures an explosion's harm as one event from source to target that also carries the witnesses
 * and a visibility factor. The constructor normalizes its inputs: witnesses are copied into an
 * array, which is empty when none are given. Visibility is forced into 0..1, and a blank or
 * whitespace reason becomes "explosion".
 */
using RelationshipEngine.Core;

namespace RelationshipEngine.Social;

public sealed class ExplosionSignal : Signal, ISocialEventSignal
{
    public ulong SourceId { get; }
    public ulong TargetId { get; }
    public float Damage { get; }
    public ulong[] WitnessIds { get; }
    public float Visibility { get; }
    public bool IsFatal { get; }
    public string Reason { get; }

    public ExplosionSignal(
        ulong sourceId,
        ulong targetId,
        float damage,
        IReadOnlyList<ulong>? witnessIds = null,
        float visibility = 1f,
        bool isFatal = false,
        string reason = "explosion")
        : base(SignalType.Explosion)
    {
        SourceId = sourceId;
        TargetId = targetId;
        Damage = damage;
        // ToArray makes a new array, so later changes to the caller's list do not reach the
        // signal.
        WitnessIds = witnessIds?.ToArray() ?? [];
        // NaN or infinity maps to 0 before clamping, so 2.5 gives 1 and NaN gives 0.
        Visibility = Math.Clamp(float.IsFinite(visibility) ? visibility : 0f, 0f, 1f);
        IsFatal = isFatal;
        Reason = string.IsNullOrWhiteSpace(reason) ? "explosion" : reason;
    }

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
                ProfileKey = "Explosion",
                SourceId = SourceId,
                TargetId = TargetId,
                WitnessIds = WitnessIds,
                Magnitude = Math.Clamp(Damage / 100f, 0f, 1f),
                Visibility = Visibility,
                Tags = SocialEventTag.Explosive | (IsFatal ? SocialEventTag.Fatal : SocialEventTag.None),
                Reason = Reason,
                LegacySignalType = Type
            }
        ];
    }
}
