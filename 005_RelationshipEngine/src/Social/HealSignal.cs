/*
 * Converts a heal into one event from healer to recipient. The event is sized by the healed amount
 * and named by the spell type, which falls back to "heal" when null.
 */
using RelationshipEngine.Core;

namespace RelationshipEngine.Social;

public class HealSignal(
    ulong healerId,
    ulong recipientId,
    float amount,
    string spellType = "heal",
    bool isOverheal = false) : Signal(SignalType.Heal), ISocialEventSignal
{
    public ulong HealerId { get; } = healerId;
    public ulong RecipientId { get; } = recipientId;
    public float Amount { get; } = amount;
    public string SpellType { get; } = spellType ?? "heal";
    public bool IsOverheal { get; } = isOverheal;

    public override ulong GetSourceId() => HealerId;
    public override ulong? GetTargetId() => RecipientId;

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
                ProfileKey = "Heal",
                SourceId = HealerId,
                TargetId = RecipientId,
                Magnitude = Math.Clamp(Amount / 100f, 0f, 1f),
                Tags = IsOverheal ? SocialEventTag.None : SocialEventTag.Support,
                Reason = SpellType,
                LegacySignalType = Type
            }
        ];
    }
}
