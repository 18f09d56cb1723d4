/*
 * Declares four enums: threat profiles, reasons for a faction change, faction loyalty levels, and
 * a byte-sized lifecycle state. Each starts at 0 (Default, Manual, Locked, Spawned), which is the
 * value an unset field of that type holds.
 */
using System.Numerics;
using RelationshipEngine.Core;

namespace RelationshipEngine.GameFramework
{
    public enum ThreatProfile
    {
        Default = 0,
        Aggressive = 1,
        Defensive = 2,
        Support = 3,
        Assassin = 4,
        Sniper = 5,
        Rescue = 6,
        Avoidance = 7,
        Protector = 8
    }

    public enum FactionChangeReason
    {
        Manual = 0,
        Betrayal = 1,
        Gratitude = 2,
        Intimidation = 3,
        Opportunistic = 4,
        Control = 5
    }

    public enum FactionLoyalty
    {
        Locked = 0,
        Flexible = 1,
        Emotional = 2,
        Opportunistic = 3
    }

    public enum LifecycleState : byte
    {
        /// <summary>
        /// Values run in order from Spawned at 0 to Removed at 6, all within one byte.
        /// </summary>
        Spawned = 0,
        Alive = 1,
        Wounded = 2,
        Critical = 3,
        Dead = 4,
        Cleanup = 5,
        Removed = 6
    }
}
