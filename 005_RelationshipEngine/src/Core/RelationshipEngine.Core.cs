/*
 * Declares the core contracts shared by the engine: a signal-processing hook carrying a priority,
 * a read-only query surface over relationships between entities keyed by ulong ids, and the enums
 * for social event tags and social metric keys.
 */
namespace RelationshipEngine.Core
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Numerics;
    using System.Security.Cryptography;
    using RelationshipEngine.Core;

    public interface ISignalProcessor
    {
        int Priority { get; }

        bool PreProcess(Signal signal);

        void PostProcess(Signal signal);
    }

    /// <summary>
    /// Query-only view of the relationship store; no member here changes state.
    /// </summary>
    public interface ISocialRelationshipReader
    {
        bool HasRelationship(ulong sourceId, ulong targetId);

        /// <summary>
        /// Try pattern: reports through the return value whether a relationship exists and, when it
        /// does, fills the out view.
        /// </summary>
        bool TryGetRelationship(ulong sourceId, ulong targetId, out RelationshipView relationship);

        IReadOnlyList<RelationshipView> GetRelationships(ulong sourceId);

        IReadOnlyList<ulong> GetEntityIds();

        IReadOnlyList<RelationshipView> GetHostiles(ulong sourceId);

        IReadOnlyList<RelationshipView> GetFriendlies(ulong sourceId);

        IReadOnlyList<RelationshipView> GetSuspicious(ulong sourceId);

        IReadOnlyList<RelationshipView> GetByThreat(ulong sourceId);

        int GetTotalRelationshipCount();

        int GetActiveRelationshipCount();

        int GetEntityCount();

        DateTime SimulationTime { get; }

        EngineStatsSnapshot GetStatsSnapshot();
    }

    // ─── Enums ────────────────────────────────────────────────────────────────

    /// <summary>
    /// What kind of social event caused the change.
    /// </summary>
    [Flags]
    public enum SocialEventTag : uint
    {
        /// <summary>
        /// Each member takes its own bit of the uint, so several tags can be OR-ed into one value;
        /// None, with no bits set, is the empty set.
        /// </summary>
        None = 0,
        Explosive = 1 << 0,
        Fatal = 1 << 1,
        Continuous = 1 << 2,
        Critical = 1 << 3,
        Blocked = 1 << 4,
        Public = 1 << 5,
        Betrayal = 1 << 6,
        AlliedFire = 1 << 7,
        Support = 1 << 8,
        Crowd = 1 << 9,
        Aggressive = 1 << 10,
        Theft = 1 << 11
    }

    /// <summary>
    /// Consecutive values 0 to 6 that fit in one byte.
    /// </summary>
    public enum SocialMetricKey : byte
    {
        Bond = 0,
        Trust = 1,
        Fear = 2,
        Respect = 3,
        Gratitude = 4,
        Anger = 5,
        Suspicion = 6
    }
}
