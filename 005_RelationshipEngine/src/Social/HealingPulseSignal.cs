/*
 * Spreads one area heal across every listed recipient, producing one event per recipient. All
 * events share the same magnitude, tags and reason, which are computed once before the loop. Apply
 * records the whole batch in a single call, and an empty recipient list yields an empty batch.
 */
using RelationshipEngine.Core;

namespace RelationshipEngine.Social;

public class HealingPulseSignal(
    ulong healerId,
    ulong[] recipientIds,
    float amount,
    float radius = 5.0f,
    bool isContinuous = false) : Signal(SignalType.HealingPulse), ISocialEventSignal
{
    public ulong HealerId { get; } = healerId;
    public ulong[] RecipientIds { get; } = recipientIds;
    public float Amount { get; } = amount;
    public float Radius { get; } = radius;
    public bool IsContinuous { get; } = isContinuous;

    public override ulong GetSourceId() => HealerId;

    /// <summary>
    /// Reports the first recipient as the target, or null when the list is empty. The full set of
    /// recipients appears only in the generated events.
    /// </summary>
    public override ulong? GetTargetId() => RecipientIds.Length > 0 ? RecipientIds[0] : null;

    public override void Apply(ISocialRelationshipEngine engine)
    {
        engine.RecordEvents(ToSocialEvents());
    }

    public IReadOnlyList<SocialEventContext> ToSocialEvents()
    {
        var events = new SocialEventContext[RecipientIds.Length];
        // Magnitude is capped at 0.6 rather than 1, so 30 gives 0.3 while 90 and above give 0.6.
        var magnitude = Math.Clamp(Amount / 100f, 0f, 0.6f);
        // Continuous pulses are tagged continuous so the engine can tell ongoing healing from a
        // single burst.
        var tags = SocialEventTag.Support | (IsContinuous ? SocialEventTag.Continuous : SocialEventTag.None);
        // The radius appears in the reason with up to two decimals, so the default 5.0 gives
        // "healing pulse r5".
        var reason = $"healing pulse r{Radius:0.##}";

        for (var i = 0; i < RecipientIds.Length; i++)
        {
            events[i] = new SocialEventContext
            {
                ProfileKey = "HealingPulse",
                SourceId = HealerId,
                TargetId = RecipientIds[i],
                Magnitude = magnitude,
                Tags = tags,
                Reason = reason,
                LegacySignalType = Type
            };
        }

        return events;
    }
}
