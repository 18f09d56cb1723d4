/*
 * Carries one event's inputs as init-only values: profile key, source, optional target, witnesses,
 * strength, visibility, reason, tags and timestamp.
 */
using System;
using System.Collections.Generic;
using RelationshipEngine.Social;

namespace RelationshipEngine.Core
{
    /// <summary>
    /// Immutable context for an atomic social or environmental event.
    /// </summary>
    public sealed class SocialEventContext
    {
        public string ProfileKey { get; init; } = string.Empty;
        public ulong SourceId { get; init; }
        public ulong? TargetId { get; init; }
        public IReadOnlyList<ulong> WitnessIds { get; init; } = Array.Empty<ulong>();
        /// <summary>
        /// When unset, Magnitude is 0.5 and Visibility is 1. Timestamp defaults to the Unix epoch
        /// rather than DateTime.MinValue.
        /// </summary>
        public float Magnitude { get; init; } = 0.5f;
        public float Visibility { get; init; } = 1f;
        public string Reason { get; init; } = string.Empty;
        public SocialEventTag Tags { get; init; }
        public bool StoreInHistory { get; init; } = true;
        public DateTime Timestamp { get; init; } = DateTime.UnixEpoch;
        public SignalType? LegacySignalType { get; init; }
    }
}
