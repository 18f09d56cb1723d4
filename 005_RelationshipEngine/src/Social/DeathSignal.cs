/*
 * Reports a kill as a single fatal, public event from killer to victim at the top magnitude of
 * 1.0. The kill method is used as the event's reason.
 */
using RelationshipEngine.Core;

namespace RelationshipEngine.Social;

public class DeathSignal(
    ulong killerId,
    ulong victimId,
    string method = "combat",
    bool wasElite = false,
    bool wasBoss = false)
    : Signal(SignalType.Death), ISocialEventSignal
{
    public ulong KillerId { get; } = killerId;
    public ulong VictimId { get; } = victimId;
    /// <summary>
    /// A null method falls back to "combat", so the event's Reason is never null even when a caller
    /// passes null explicitly.
    /// </summary>
    public string Method { get; } = method ?? "combat";
    public bool WasElite { get; } = wasElite;
    public bool WasBoss { get; } = wasBoss;

    public override ulong GetSourceId() => KillerId;
    public override ulong? GetTargetId() => VictimId;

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
                ProfileKey = "Death",
                SourceId = KillerId,
                TargetId = VictimId,
                Magnitude = 1.0f,
                Tags = SocialEventTag.Fatal | SocialEventTag.Public,
                Reason = Method,
                LegacySignalType = Type
            }
        ];
    }
}
