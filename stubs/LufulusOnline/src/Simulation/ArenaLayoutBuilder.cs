// Stand-in for the outside LufulusOnline simulation (arena building): written from its callers in 007/009.
using LufulusOnline.Simulation.Core;
using LufulusOnline.Simulation.World;
using Stride.Core.Mathematics;

namespace LufulusOnline.Simulation.Building;

/// <summary>Builds the arenas: a walled square floor each, with gates, pillars and cover.</summary>
public static class ArenaLayoutBuilder
{
    public const int DefaultArenaCount = 5;
    /// <summary>Half the walkable floor's side.</summary>
    public const float HalfExtent = 28f;
    /// <summary>Distance between neighbouring arena centres along X.</summary>
    public const float Spacing = 100f;
    private const float WallThickness = 1f;
    private const float WallHeight = 3f;
    private const float GateWidth = 4f;

    public static MultiArenaLayout Build(int count = DefaultArenaCount)
    {
        var arenas = new ArenaLayout[count];
        for (var i = 0; i < count; i++)
            arenas[i] = BuildArena(i, new Vector3(i * Spacing, 0f, 0f));
        return new MultiArenaLayout(arenas);
    }

    private static ArenaLayout BuildArena(int index, Vector3 center)
    {
        var walls = new List<WallSegment>();
        var doors = new List<DoorDefinition>();
        var edge = HalfExtent + WallThickness * 0.5f;
        var piece = HalfExtent - GateWidth * 0.5f + WallThickness;
        var offset = GateWidth * 0.5f + piece * 0.5f;
        foreach (var side in new[] { -1f, 1f })
        {
            // North/south walls run along X, east/west along Z; each has a gate in its middle.
            foreach (var along in new[] { -1f, 1f })
            {
                walls.Add(new WallSegment(center + new Vector3(along * offset, 0f, side * edge), new Vector3(piece, WallHeight, WallThickness)));
                walls.Add(new WallSegment(center + new Vector3(side * edge, 0f, along * offset), new Vector3(WallThickness, WallHeight, piece)));
            }
            doors.Add(new DoorDefinition(center + new Vector3(0f, 0f, side * edge), new Vector3(GateWidth, WallHeight, WallThickness), SpansX: true));
            doors.Add(new DoorDefinition(center + new Vector3(side * edge, 0f, 0f), new Vector3(WallThickness, WallHeight, GateWidth), SpansX: false));
        }
        var pillars = new List<CoverProp>();
        var cover = new List<CoverProp>();
        var decor = new List<WallSegment>();
        foreach (var sx in new[] { -1f, 1f })
        {
            foreach (var sz in new[] { -1f, 1f })
            {
                pillars.Add(new CoverProp(center + new Vector3(sx * 12f, 0f, sz * 12f), new Vector3(1.5f, 4f, 1.5f)));
                cover.Add(new CoverProp(center + new Vector3(sx * 22f, 0f, sz * 22f), new Vector3(2.5f, 1.2f, 2.5f)));
                decor.Add(new WallSegment(center + new Vector3(sx * (edge + 1.5f), 0f, sz * (edge + 1.5f)), new Vector3(3f, 1.5f, 3f)));
            }
        }
        return new ArenaLayout
        {
            Index = index,
            Center = center,
            MovementBounds = new Vector2(HalfExtent, HalfExtent),
            Walls = walls,
            DecorativeWalls = decor,
            Pillars = pillars,
            CoverProps = cover,
            Doors = doors,
        };
    }
}
