/*
 * Decides whether a nearby mover registers with an observer and, if so, emits one public event
 * from observer to mover. An event is produced only when the weapon is drawn, there is line of
 * sight, and the distance is under 5. Every other case returns an empty list, which Apply still
 * passes to the engine.
 */
using RelationshipEngine.Core;

namespace RelationshipEngine.Social;

public class ProximitySignal(
    ulong observerId,
    ulong moverId,
    float distance,
    float velocity,
    bool weaponDrawn,
    bool hasLineOfSight = true) : Signal(SignalType.Proximity), ISocialEventSignal
{
    public ulong ObserverId { get; } = observerId;
    public ulong MoverId { get; } = moverId;
    public float Distance { get; } = distance;
    public float Velocity { get; } = velocity;
    public bool WeaponDrawn { get; } = weaponDrawn;
    public bool HasLineOfSight { get; } = hasLineOfSight;

    public override ulong GetSourceId() => ObserverId;
    public override ulong? GetTargetId() => MoverId;

    public override void Apply(ISocialRelationshipEngine engine)
    {
        engine.RecordEvents(ToSocialEvents());
    }

    public IReadOnlyList<SocialEventContext> ToSocialEvents()
    {
        // A distance of exactly 5 or more yields nothing, which also keeps the closeness term
        // below strictly positive.
        if (!WeaponDrawn || !HasLineOfSight || Distance >= 5f)
            return Array.Empty<SocialEventContext>();

        return
        [
            new SocialEventContext
            {
                ProfileKey = "Proximity",
                SourceId = ObserverId,
                TargetId = MoverId,
                Magnitude = Math.Clamp((5f - Distance) / 5f + Math.Abs(Velocity) / 10f, 0.05f, 0.5f),
                Tags = SocialEventTag.Public,
                Reason = "armed proximity",
                LegacySignalType = Type
            }
        ];
    }
}
