namespace RelationshipEngine.Social
{
    using System;

    /// <summary>
    /// How a value decays over time.
    /// </summary>
    public enum DecayCurve
    {
        /// <summary>
        /// None means the value does not decay at all.
        /// </summary>
        Linear = 0,
        Exponential = 1,
        Logarithmic = 2,
        None = 3
    }
    
    // ─── Emotional Affinity Flags ─────────────────────────────────────────────

    [Flags]
    public enum EmotionalAffinity : uint
    {
        None = 0,
        Trust = 1 << 0,
        Suspicion = 1 << 1,
        Loyalty = 1 << 2,
        Fear = 1 << 3,
        Aggression = 1 << 4,
        Betrayed = 1 << 5,
        Respect = 1 << 6,
        Gratitude = 1 << 7,
        Envy = 1 << 8
    }

    /// <summary>
    /// Interface for entities that carry personality — allows other systems to
    /// look up personality by entity ID.
    /// </summary>
    public interface IPersonalityProvider
    {
        /// <summary>
        /// Looks up the personality for the given entity id.
        /// </summary>
        Personality GetPersonality(ulong entityId);
    }

    // ─── Status Tags ──────────────────────────────────────────────────────────

    [Flags]
    public enum StatusTag : ushort
    {
        None = 0,
        Attackable = 1 << 0,
        Unconscious = 1 << 1,
        Immobilized = 1 << 2,
        Paralyzed = 1 << 3,
        Frozen = 1 << 4,
        Invulnerable = 1 << 5,
        Intangible = 1 << 6,
        Dead = 1 << 7,
        Hidden = 1 << 8,
        Silenced = 1 << 9
    }

    /// <summary>
    /// Stored as a byte; Unknown is the zero value and so the default before any state is set.
    /// </summary>
    public enum RelationshipStateType : byte
    {
        Unknown = 0,
        Neutral = 1,
        Friendly = 2,
        Ally = 3,
        Suspicious = 4,
        Hostile = 5,
        Rage = 6
    }
}
