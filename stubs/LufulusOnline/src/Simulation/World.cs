// Stand-in for the outside LufulusOnline simulation (arena layout, gates, control names): written from its callers in 007/009.
using Stride.Core.Mathematics;

namespace LufulusOnline.Simulation.World;

/// <summary>A straight wall block; Center and Size in metres (Size is the full extent).</summary>
public record struct WallSegment(Vector3 Center, Vector3 Size);

/// <summary>A free-standing block: a pillar or a piece of cover.</summary>
public record struct CoverProp(Vector3 Center, Vector3 Size);

/// <summary>A two-leaf gate in a wall; SpansX when the opening runs along X.</summary>
public record struct DoorDefinition(Vector3 Center, Vector3 Size, bool SpansX);

/// <summary>One arena: its floor bounds around Center and everything standing on it.</summary>
public sealed class ArenaLayout
{
    public int Index { get; init; }
    public Vector3 Center { get; init; }
    /// <summary>Half extents of the walkable floor: X along world X, Y along world Z.</summary>
    public Vector2 MovementBounds { get; init; }
    public IReadOnlyList<WallSegment> Walls { get; init; } = [];
    public IReadOnlyList<WallSegment> DecorativeWalls { get; init; } = [];
    public IReadOnlyList<CoverProp> Pillars { get; init; } = [];
    public IReadOnlyList<CoverProp> CoverProps { get; init; } = [];
    public IReadOnlyList<DoorDefinition> Doors { get; init; } = [];

    /// <summary>Whether a body of <paramref name="radius"/> at (x, z) lies inside the bounds and clear of every solid block.</summary>
    public bool IsOpen(float x, float z, float radius)
    {
        if (MathF.Abs(x - Center.X) > MovementBounds.X - radius || MathF.Abs(z - Center.Z) > MovementBounds.Y - radius)
            return false;
        foreach (var (center, size) in SolidBlocks())
        {
            if (MathF.Abs(x - center.X) < size.X * 0.5f + radius && MathF.Abs(z - center.Z) < size.Z * 0.5f + radius)
                return false;
        }
        return true;
    }

    /// <summary>Puts a body of <paramref name="radius"/> back inside the bounds and out of any solid block it overlaps.</summary>
    public (float X, float Z) Resolve(float x, float z, float radius)
    {
        foreach (var (center, size) in SolidBlocks())
        {
            var halfX = size.X * 0.5f + radius;
            var halfZ = size.Z * 0.5f + radius;
            var dx = x - center.X;
            var dz = z - center.Z;
            var overlapX = halfX - MathF.Abs(dx);
            var overlapZ = halfZ - MathF.Abs(dz);
            if (overlapX <= 0f || overlapZ <= 0f)
                continue;
            // Out along the shallower side, so a body slides along the block.
            if (overlapX < overlapZ)
                x = center.X + (dx < 0f ? -halfX : halfX);
            else
                z = center.Z + (dz < 0f ? -halfZ : halfZ);
        }
        var limitX = MathF.Max(0f, MovementBounds.X - radius);
        var limitZ = MathF.Max(0f, MovementBounds.Y - radius);
        return (Math.Clamp(x, Center.X - limitX, Center.X + limitX), Math.Clamp(z, Center.Z - limitZ, Center.Z + limitZ));
    }

    private IEnumerable<(Vector3 Center, Vector3 Size)> SolidBlocks()
    {
        foreach (var wall in Walls)
            yield return (wall.Center, wall.Size);
        foreach (var pillar in Pillars)
            yield return (pillar.Center, pillar.Size);
        foreach (var prop in CoverProps)
            yield return (prop.Center, prop.Size);
    }
}

/// <summary>A gate's swing: 0 shut, 1 wide open.</summary>
public struct ArenaGateState
{
    public float Openness;
}

/// <summary>Swings gates open while anyone stands near them and shut again when they leave.</summary>
public static class ArenaGateRuntime
{
    public const float OpenSeconds = 0.6f;
    public const float CloseSeconds = 1.2f;
    /// <summary>How far beyond its half width a unit opens the gate.</summary>
    public const float ProbeReachMeters = 2.5f;

    /// <summary>Advances the gate by <paramref name="backlogTicks"/>; probes are unit positions (X, ground Z).</summary>
    public static ArenaGateState Advance(ArenaGateState state, ref DoorDefinition door, IReadOnlyList<Vector2> probes,
        int backlogTicks, int tickRate = 50)
    {
        var reach = MathF.Max(door.Size.X, door.Size.Z) * 0.5f + ProbeReachMeters;
        var near = false;
        if (probes != null)
        {
            foreach (var probe in probes)
            {
                var dx = probe.X - door.Center.X;
                var dz = probe.Y - door.Center.Z;
                if (dx * dx + dz * dz <= reach * reach)
                {
                    near = true;
                    break;
                }
            }
        }
        var seconds = Math.Max(0, backlogTicks) / (float)Math.Max(1, tickRate);
        state.Openness = near
            ? MathF.Min(1f, state.Openness + seconds / OpenSeconds)
            : MathF.Max(0f, state.Openness - seconds / CloseSeconds);
        return state;
    }

    /// <summary>The leaf's angle from shut, in radians (eased, up to a quarter turn).</summary>
    public static float ResolveLeafAngle(ref ArenaGateState state)
    {
        var t = Math.Clamp(state.Openness, 0f, 1f);
        return t * t * (3f - 2f * t) * MathF.PI * 0.5f;
    }
}

/// <summary>The player actions the client binds keys to.</summary>
public enum ControlAction
{
    Move,
    Run,
    Jump,
    Cast,
    Recenter,
    Leave,
    Retry,
    RetryOrLeave,
}
