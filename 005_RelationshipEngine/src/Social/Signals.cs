/*
 * Declares the enum of signal types and an interface that lets a signal describe itself as a
 * read-only list of social event contexts.
 */
namespace RelationshipEngine.Social
{
    using System.Collections.Generic;
    using RelationshipEngine.Core;

    public interface ISocialEventSignal
    {
        /// <summary>
        /// The result is a list, so one signal can yield several social events.
        /// </summary>
        IReadOnlyList<SocialEventContext> ToSocialEvents();
    }

    public enum SignalType
    {
        /// <summary>
        /// Values are consecutive from 0 to 24, with no gaps.
        /// </summary>
        Attack = 0,
        Heal = 1,
        Death = 2,
        Proximity = 3,
        AllyNearby = 4,
        StatusChange = 5,
        CrowdControl = 6,
        Decay = 7,
        ProjectileFire = 8,
        TerritoryEnter = 9,
        ResourceTransfer = 10,
        Spawn = 11,
        BuffApplied = 12,
        FireDamage = 13,
        VirusExposure = 14,
        HealingPulse = 15,
        CommandPresence = 16,
        Gift = 17,
        Intimidate = 18,
        Rescue = 19,
        WitnessedHarm = 20,
        FactionChange = 21,
        Explosion = 22,
        Positive = 23,
        Negative = 24
    }
}
