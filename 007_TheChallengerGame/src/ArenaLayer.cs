/*
 * Draws the arena floor, block plates, rock decals and animated door leaves from the view's arena,
 * layout and snapshot. Shapes are built lazily inside Draw. The floor is rebuilt whenever the
 * view's arena differs from the cached one. Blocks, decals and doors are built once the layout
 * exists, and the build is retried each frame until then. The cached shapes are drawn every frame,
 * and doors are updated from the latest snapshot tick and actor positions before each leaf is
 * drawn.
 */
using TalvoVia;
using TheChallenger.Match;
using LufulusOnline.Simulation.Snapshot;
using LufulusOnline.Simulation.World;
using SFML.Graphics;
using SFML.System;
using Vector2 = Stride.Core.Mathematics.Vector2;
using Vector3 = Stride.Core.Mathematics.Vector3;

namespace TheChallenger.Game;

public sealed class ArenaLayer : GameObject
{
    private readonly IArenaView _view;
    private readonly List<RectangleShape> _shapes = [];
    /// <summary>
    /// Null means nothing is built yet, which forces the first build even before any arena
    /// comparison.
    /// </summary>
    private RectangleShape? _slab;
    /// <summary>
    /// Records which arena the cached shapes, props and doors belong to, compared by Equals.
    /// </summary>
    private ArenaGeometry _builtFor;
    /// <summary>
    /// The floor can exist without blocks while the layout is still null; this flag tracks whether
    /// the block build has run.
    /// </summary>
    private bool _blocksBuilt;
    // Decal spots are recorded during the build and replayed each frame.
    private readonly List<(Vector2f Screen, float Extent)> _props = [];
    private readonly List<DoorPresentation> _doors = [];
    /// <summary>
    /// One shape is reused for every door leaf and reconfigured before each draw.
    /// </summary>
    private readonly RectangleShape _doorLeaf = new()
    {
        FillColor = new Color(122, 82, 46),
        OutlineColor = new Color(48, 32, 20),
        OutlineThickness = 1f,
    };

    public ArenaLayer(IArenaView view)
        : base(string.Empty, false)
    {
        _view = view;
        Depth = 1000;
    }

    public override void Draw()
    {
        // All caches are cleared on an arena change, so nothing from the old arena survives.
        // Blocks are then rebuilt for the new one.
        if (_slab is null || !_builtFor.Equals(_view.Arena))
        {
            _builtFor = _view.Arena;
            _shapes.Clear();
            _props.Clear();
            _doors.Clear();
            _blocksBuilt = false;
            BuildFloor(_view.Arena, _view.Palette);
        }
        if (!_blocksBuilt)
        {
            // Stays false while the layout is missing, so BuildBlocks is retried every frame.
            _blocksBuilt = BuildBlocks(_view.Palette);
        }

        // Drawing goes slab, then shapes in insertion order (shadow, plate, highlight per block),
        // then decals, then doors on top.
        Engine.Target.Draw(_slab);
        foreach (RectangleShape shape in _shapes)
        {
            Engine.Target.Draw(shape);
        }
        foreach ((Vector2f position, float extent) in _props)
        {
            EnvironmentArt.Shared.Decal("rock", position, extent, 0f, new Color(220, 210, 188));
        }
        DrawDoors();
    }

    // Door phases come from the authoritative snapshot.
    private void DrawDoors()
    {
        WorldStateSnapshot? snapshot = _view.Snapshot;
        if (snapshot is null)
        {
            return;
        }
        // Alive players and agents become one flat position list that every door receives along
        // with the tick.
        Vector2[] actors = snapshot.Players.Where(p => p.IsAlive).Select(p => new Vector2(p.X, p.Y))
            .Concat(snapshot.Agents.Where(a => a.IsAlive).Select(a => new Vector2(a.X, a.Z)))
            .ToArray();
        foreach (DoorPresentation door in _doors)
        {
            door.Update(snapshot.Tick, actors);
            // Each door draws two leaves, first with false and then with true.
            foreach (bool second in new[] { false, true })
            {
                (float x, float y, float width, float orientation) = door.Leaf(second);
                _doorLeaf.Size = new Vector2f(WorldView.ToPixels(width), WorldView.ToPixels(0.12f));
                // The origin sits at the leaf's left end, vertically centred, so Rotation swings
                // the leaf about that end and Position places that pivot.
                _doorLeaf.Origin = new Vector2f(0f, _doorLeaf.Size.Y * 0.5f);
                _doorLeaf.Position = WorldView.ToScreen(x, y);
                _doorLeaf.Rotation = orientation;
                Engine.Target.Draw(_doorLeaf);
            }
        }
    }

    private void BuildFloor(ArenaGeometry arena, ArenaPalette palette)
    {
        FloatRect rect = WorldView.ArenaRect(arena);
        // The slab covers the arena's screen rectangle, with a 3 px outline in the accent colour
        // at alpha 150.
        _slab = new RectangleShape(new Vector2f(rect.Width, rect.Height))
        {
            Position = new Vector2f(rect.Left, rect.Top),
            FillColor = palette.Ground,
            OutlineColor = ArenaPalette.WithAlpha(palette.Accent, 150),
            OutlineThickness = 3f,
        };
        EnvironmentArt.Shared.Tile(_slab, EnvironmentArt.FloorFor(_view.Level.Number));
    }

    // Block plates are drawn as shadow, tiled plate and highlight in the active world palette.
    private bool BuildBlocks(ArenaPalette palette)
    {
        ArenaLayout? layout = _view.ArenaLayout;
        if (layout is null)
        {
            // Returning false makes Draw try again next frame rather than caching an empty block
            // set.
            return false;
        }
        ArenaGeometry arena = _view.Arena;
        // Tints from the grid colour: pillars lightest (0.40), then walls (0.28), then decorative
        // walls and cover (0.12). Add lightens each by a further 0.25.
        Color wall = ArenaPalette.Lighten(palette.Grid, 0.28f);
        Color decor = ArenaPalette.Lighten(palette.Grid, 0.12f);
        Color pillar = ArenaPalette.Lighten(palette.Grid, 0.40f);

        foreach (WallSegment segment in layout.Walls)
        {
            Add(segment.Center, segment.Size, wall, palette, arena);
        }
        foreach (WallSegment segment in layout.DecorativeWalls)
        {
            Add(segment.Center, segment.Size, decor, palette, arena);
        }
        foreach (CoverProp prop in layout.CoverProps)
        {
            Add(prop.Center, prop.Size, decor, palette, arena);
            if (arena.Contains(prop.Center.X, prop.Center.Z, 6f))
            {
                // The decal sits at the prop's screen centre, sized by its smaller footprint side.
                // A prop 2 wide and 4 deep gets ToPixels(2).
                _props.Add((WorldView.ToScreen(prop.Center.X, prop.Center.Z), WorldView.ToPixels(MathF.Min(prop.Size.X, prop.Size.Z))));
            }
        }
        foreach (CoverProp prop in layout.Pillars)
        {
            Add(prop.Center, prop.Size, pillar, palette, arena);
        }
        // Only doors inside this arena are drawn.
        foreach (DoorDefinition door in layout.Doors.Where(door => arena.Contains(door.Center.X, door.Center.Z, 6f)))
        {
            // A presentation is created once per build, so door state carries across frames until
            // the arena changes.
            _doors.Add(new DoorPresentation(door));
        }
        return true;
    }

    /// <summary>
    /// Skips blocks whose centre fails Contains with 2f. Size.X and Size.Z become screen width and
    /// height, each at least 0.2 world units so thin segments stay visible; Size.Y is unused.
    /// </summary>
    private void Add(Vector3 center, Vector3 size, Color color, ArenaPalette palette, ArenaGeometry arena)
    {
        if (!arena.Contains(center.X, center.Z, 2f))
        {
            return;
        }
        float width = WorldView.ToPixels(MathF.Max(0.2f, size.X));
        float height = WorldView.ToPixels(MathF.Max(0.2f, size.Z));
        Vector2f screen = WorldView.ToScreen(center.X, center.Z);
        // RectangleShape positions from its top-left corner by default, so the centre is shifted
        // back by half the size.
        Vector2f topLeft = screen - new Vector2f(width * 0.5f, height * 0.5f);

        // The shadow is offset 5 px right and 7 px down in Shade at alpha 170. It is added first
        // so the plate covers all but its offset edge.
        _shapes.Add(new RectangleShape(new Vector2f(width, height))
        {
            Position = topLeft + new Vector2f(5f, 7f),
            FillColor = ArenaPalette.WithAlpha(palette.Shade, 170),
        });
        RectangleShape plate = new(new Vector2f(width, height))
        {
            Position = topLeft,
            FillColor = ArenaPalette.Lighten(color, 0.25f),
            OutlineColor = ArenaPalette.WithAlpha(palette.Shade, 220),
            OutlineThickness = 1.5f,
        };
        EnvironmentArt.Shared.Tile(plate, "stone");
        _shapes.Add(plate);
        // The highlight strip is 2 px tall and inset 1.5 px. Its width is the plate's width minus
        // 3, at least 1, so a 40 px plate gets a 37 px strip.
        _shapes.Add(new RectangleShape(new Vector2f(MathF.Max(1f, width - 3f), 2f))
        {
            Position = topLeft + new Vector2f(1.5f, 1.5f),
            FillColor = new Color(255, 255, 255, 45),
        });
    }
}
