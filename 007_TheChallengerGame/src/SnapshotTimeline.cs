/*
 * Keeps the latest and the prior world snapshot and interpolates entity positions between them.
 * Publish shifts Current into Previous, rebuilds id-to-index maps for the prior snapshot's agents,
 * players and projectiles, and converts the tick gap into seconds. Alpha turns the time since
 * arrival into a 0–1 blend factor that callers pass to the position methods. An entity missing
 * from Previous, or one that moved farther than the teleport cutoff, is drawn at its current
 * position. So is an agent or player that was dead in Previous.
 */
using LufulusOnline.Simulation.AI;
using LufulusOnline.Simulation.Building;
using LufulusOnline.Simulation.Core;
using LufulusOnline.Simulation.Snapshot;

namespace TheChallenger.Game;

/// <summary>
/// Owns exactly the two most recent server samples.  Old samples and their ID
/// indexes are discarded every time a new snapshot arrives.
/// </summary>
public sealed class SnapshotTimeline
{
    /// <summary>
    /// Moves longer than this between samples count as jumps and snap instead of blending.
    /// </summary>
    public const float TeleportCutoffMetres = 3f;
    private const float TicksPerSecond = 50f;
    private const float MinIntervalSeconds = 0.02f;
    private const float MaxIntervalSeconds = 0.25f;

    private readonly Dictionary<int, int> _previousAgents = new();
    private readonly Dictionary<int, int> _previousPlayers = new();
    private readonly Dictionary<int, int> _previousProjectiles = new();
    /// <summary>
    /// Starts at the minimum and changes only once a second distinct snapshot arrives.
    /// </summary>
    private float _intervalSeconds = MinIntervalSeconds;
    private float _arrivedAtSeconds;

    public WorldStateSnapshot? Current { get; private set; }
    public WorldStateSnapshot? Previous { get; private set; }

    public void Publish(WorldStateSnapshot snapshot, float nowSeconds)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var retained = Current;
        if (retained is not null)
        {
            // A repeated tick is ignored entirely, so Previous, the maps and the arrival time stay
            // as they were.
            if (snapshot.Tick == retained.Tick) return;
            Previous = retained;
            _previousAgents.Clear();
            _previousPlayers.Clear();
            _previousProjectiles.Clear();
            for (var i = 0; i < retained.Agents.Count; i++) _previousAgents[retained.Agents[i].EntityId] = i;
            for (var i = 0; i < retained.Players.Count; i++) _previousPlayers[retained.Players[i].PlayerId] = i;
            for (var i = 0; i < retained.Projectiles.Count; i++) _previousProjectiles[retained.Projectiles[i].ProjectileId] = i;
            // At 50 ticks per second, a gap of 3 ticks gives 0.06 s. A backward gap is raised to
            // the 0.02 s floor, and gaps above 12.5 ticks are capped at 0.25 s.
            _intervalSeconds = Math.Clamp((snapshot.Tick - retained.Tick) / TicksPerSecond, MinIntervalSeconds, MaxIntervalSeconds);
        }
        Current = snapshot;
        _arrivedAtSeconds = nowSeconds;
    }

    /// <summary>
    /// Returns 1 until a Previous exists, so callers draw current positions. For example, 0.03 s
    /// after arrival with a 0.06 s interval gives 0.5.
    /// </summary>
    public float Alpha(float nowSeconds) => Previous is null ? 1f : Math.Clamp((nowSeconds - _arrivedAtSeconds) / _intervalSeconds, 0f, 1f);

    public (float X, float Z) AgentPosition(int entityId, float currentX, float currentZ, float alpha)
    {
        var previous = Previous;
        if (previous is null || !_previousAgents.TryGetValue(entityId, out var oldIndex)) return (currentX, currentZ);
        AIAgentSnapshot before = previous.Agents[oldIndex];
        return before.IsAlive ? Lerp(before.X, before.Z, currentX, currentZ, alpha) : (currentX, currentZ);
    }

    public (float X, float Z) ProjectilePosition(int projectileId, float currentX, float currentZ, float alpha)
    {
        var previous = Previous;
        if (previous is null || !_previousProjectiles.TryGetValue(projectileId, out var oldIndex)) return (currentX, currentZ);
        ProjectileSnapshot before = previous.Projectiles[oldIndex];
        return Lerp(before.Position.X, before.Position.Z, currentX, currentZ, alpha);
    }

    public (float X, float Z) PlayerPosition(int playerId, float currentX, float currentZ, float alpha)
    {
        var previous = Previous;
        if (previous is null || !_previousPlayers.TryGetValue(playerId, out var oldIndex)) return (currentX, currentZ);
        PlayerSnapshot before = previous.Players[oldIndex];
        return before.IsAlive ? Lerp(before.X, before.Y, currentX, currentZ, alpha) : (currentX, currentZ);
    }

    /// <summary>Optional pacing telemetry; inactive when either fixed sample lacks the enemy.</summary>
    public bool TryAgentSpeed(int entityId, float currentX, float currentZ, out float metresPerSecond)
    {
        metresPerSecond = 0f;
        var previous = Previous;
        if (previous is null || !_previousAgents.TryGetValue(entityId, out var oldIndex)) return false;
        AIAgentSnapshot before = previous.Agents[oldIndex];
        if (!before.IsAlive) return false;
        var dx = currentX - before.X;
        var dz = currentZ - before.Z;
        var distance = MathF.Sqrt(dx * dx + dz * dz);
        // Jumps beyond the cutoff return false, matching the snap rule in Lerp, so a teleport
        // never reports a huge speed.
        if (distance > TeleportCutoffMetres) return false;
        metresPerSecond = distance / _intervalSeconds;
        return true;
    }

    private static (float X, float Z) Lerp(float fromX, float fromZ, float toX, float toZ, float alpha)
    {
        var dx = toX - fromX;
        var dz = toZ - fromZ;
        // Compares squared lengths to avoid a square root: a 4 m move exceeds the 9 m² threshold
        // and snaps to the target.
        return dx * dx + dz * dz > TeleportCutoffMetres * TeleportCutoffMetres ? (toX, toZ) : (fromX + dx * alpha, fromZ + dz * alpha);
    }
}
