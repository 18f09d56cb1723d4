using System.Collections.Generic;
using LufulusOnline.Shared;

namespace TheChallenger.Match;

/// <summary>
/// The arena's view of whatever world implementation it is hosted on.
/// </summary>
public interface IArenaWorld
{
    /// <summary>
    /// Ticks per second; CurrentTick divided by this gives elapsed seconds.
    /// </summary>
    int TickRate { get; }
    /// <summary>
    /// Spawn and respawn calls take a tick argument alongside this.
    /// </summary>
    int CurrentTick { get; }

    /// <summary>The arena's geometry.</summary>
    ArenaGeometry Arena { get; }

    /// <summary>The world's default attack windup, in ticks.</summary>
    int DefaultAttackWindupTicks { get; }

    /// <summary>Alive units on both sides.</summary>
    IReadOnlyList<ArenaUnit> LiveUnits();

    /// <summary>Every controllable seat and its current status.</summary>
    IReadOnlyList<SeatStatus> Seats();

    /// <summary>Spawns a creature unit.</summary>
    void SpawnCreature(int templateId, float x, float z, int tick);

    /// <summary>Applies damage to a unit.</summary>
    void Damage(int entityId, float amount);

    /// <summary>
    /// Applies a <see cref="UnitEffect"/> to a unit for <paramref name="durationTicks"/>.
    /// </summary>
    void ApplyStatus(int entityId, UnitEffect effect, int durationTicks, float magnitude);

    /// <summary>Brings a seat's pilot back.</summary>
    void RespawnSeat(int seatId, int tick);

    /// <summary>Moves a seat's pilot to a new place.</summary>
    void RepositionSeat(int seatId, float x, float z);

    /// <summary>Sets a unit's attack windup, recovery and cooldown scaling.</summary>
    void SetAttackTiming(
        int entityId,
        int windupTicks,
        int recoveryTicks,
        float cooldownFactor);
}
