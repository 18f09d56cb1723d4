/*
 * Checks the rules the windowed engine depends on: the GUI view layout for each scale mode, the
 * push-out cascade driven through a small box driver, settings validation, scene scale resolution,
 * and JSON loading of scene data.
 */
using SFML.Graphics;
using SFML.System;
using TalvoVia;

namespace TalvoVia.Specs;

/// <summary>The rules the engine's jobs rest on, without a window.</summary>
public sealed class EngineRulesTests
{
    /// <summary>
    /// With a 1600×900 window and an 800×600 design: Pixel uses the window as is at scale 1. Fit
    /// scales by 900 / 600 = 1.5 to 1200 wide, leaving (1600 − 1200) / 2 = 200 px, or 0.125, on
    /// each side and a viewport width of 0.75. Expand keeps a height of 600 and widens to 600 × 16
    /// / 9 ≈ 1066.67.
    /// </summary>
    [Theory]
    [InlineData(UiScaleMode.Pixel, 1600f, 900f, 1f, 0f, 1f)]
    [InlineData(UiScaleMode.Fit, 800f, 600f, 1.5f, 0.125f, 0.75f)]
    [InlineData(UiScaleMode.Expand, 1066.6666f, 600f, 1.5f, 0f, 1f)]
    public void The_gui_view_follows_its_scale_mode(UiScaleMode mode, float width, float height, float scale, float left, float viewportWidth)
    {
        var layout = UiViewMath.Compute(new Vector2u(1600, 900), 800, 600, mode);

        Assert.Equal(width, layout.Size.X, 2);
        Assert.Equal(height, layout.Size.Y, 2);
        Assert.Equal(new Vector2f(width / 2, height / 2).X, layout.Center.X, 2);
        Assert.Equal(scale, layout.Scale, 3);
        Assert.Equal(left, layout.Viewport.Left, 3);
        Assert.Equal(viewportWidth, layout.Viewport.Width, 3);
    }

    /// <summary>
    /// A 10×10 body. A null weight marks a sensor that registers hits but is not pushed.
    /// </summary>
    private sealed class Box(float x, float y, uint? weight)
    {
        public FloatRect Bounds = new(x, y, 10, 10);
        public uint? Weight = weight;
        public List<Box> Hits = [];
    }

    /// <summary>
    /// Adapts Box to the cascade. Displace rebuilds the rectangle at the moved position, and
    /// OnCollision records who hit whom.
    /// </summary>
    private sealed class BoxDriver : IPushOutDriver<Box>
    {
        public FloatRect GetBounds(Box body) => body.Bounds;
        public uint? GetWeight(Box body) => body.Weight;
        public bool IsDead(Box body) => false;
        public void Displace(Box body, Vector2f delta) => body.Bounds = new FloatRect(body.Bounds.Left + delta.X, body.Bounds.Top + delta.Y, 10, 10);
        public void OnCollision(Box self, Box other) => self.Hits.Add(other);
    }

    [Fact]
    public void Push_out_moves_the_lighter_body_more_and_cascades_to_weighted_neighbours()
    {
        var self = new Box(0, 0, 1);
        var equal = new Box(6, 0, 1);
        var behind = new Box(13, 0, 1);
        var sensor = new Box(0, 5, null);
        Box[] all = [self, equal, behind, sensor];

        PushOutCascade.Run(self, 1, all, new PushOutScratch<Box>(), new BoxDriver());

        // 4 px of overlap split evenly; the pushed box then overlaps the one behind and passes half of that on.
        Assert.Equal(-2f, self.Bounds.Left, 3);
        // Traced: self spans 0–10 and equal 6–16, so each moves 2, to −2 and 8. Equal then spans
        // 8–18 against behind at 13–23, a 5 px overlap; behind moves 2.5 to 15.5 while equal stays
        // at 8.
        Assert.Equal(8f, equal.Bounds.Left, 3);
        Assert.Equal(15.5f, behind.Bounds.Left, 3);
        Assert.Equal(5f, sensor.Bounds.Top);
        Assert.Contains(sensor, self.Hits);
        Assert.Equal([self], equal.Hits);
        // The sensor is recorded in self's hits but is not moved and records nothing itself. Equal
        // hears only from self.
        Assert.Empty(sensor.Hits);

        // Weight 1 against 1000 with 2 px of overlap (0–10 against 8–18). Light moves 2 × 1000 /
        // 1001 ≈ 1.998 and the wall 2 × 1 / 1001 ≈ 0.002.
        var light = new Box(0, 0, 1);
        var wall = new Box(0, 8, 1000);
        PushOutCascade.Run(light, 1, [light, wall], new PushOutScratch<Box>(), new BoxDriver());
        Assert.Equal(-1.998f, light.Bounds.Top, 3);
        Assert.Equal(8.002f, wall.Bounds.Top, 3);
    }

    [Fact]
    public void Settings_refuse_values_out_of_range()
    {
        // Default settings must pass validation.
        new GameSettings().Validate();
        Assert.Throws<ArgumentException>(() => new GameSettings { StepsPerSecond = 0 }.Validate());
        Assert.Throws<ArgumentException>(() => new GameSettings { Simulation = new SimulationSettings { MaximumCatchUpSteps = 0 } }.Validate());
        Assert.Throws<ArgumentException>(() => new GameSettings { AssetsRoot = " " }.Validate());
        Assert.Throws<ArgumentException>(() => new GameSettings { LightingQualityScale = float.NaN }.Validate());
    }

    [Fact]
    public void Scene_scale_prefers_the_placement_then_the_object_type_and_ignores_non_positive_values()
    {
        var definition = new ObjectDefinition { Id = "crate", Scale = 2f };

        // Placement ScaleX 3 wins. ScaleY 0 is not positive, so it falls back to the definition's
        // 2, and a negative definition scale falls back to 1.
        Assert.Equal((3f, 2f), SceneProtocol.ResolveScale(new InstancePlacement { ScaleX = 3f, ScaleY = 0f }, definition));
        Assert.Equal((1f, 1f), SceneProtocol.ResolveScale(new InstancePlacement(), new ObjectDefinition { Scale = -1f }));
    }

    [Fact]
    public void Scene_json_reads_camel_case_with_comments_and_a_missing_file_throws()
    {
        // Assets.Root is global, so it is restored in finally.
        var previous = Assets.Root;
        Assets.Root = TestGame.TempDir();
        try
        {
            Directory.CreateDirectory(Path.Combine(Assets.Root, Assets.DataFolderName));
            // The JSON uses camelCase keys, a line comment and a trailing comma, and loading must
            // accept all three.
            File.WriteAllText(Path.Combine(Assets.Root, Assets.DataFolderName, "rooms.json"),
                "{ // rooms\n \"rooms\": [ { \"name\": \"a\", \"instances\": [ { \"id\": \"x\", \"object\": \"crate\", \"x\": 4, \"depth\": -2 }, ] } ] }");

            var room = Assert.Single(Assets.LoadJson<RoomsDocument>("rooms.json")!.Rooms);
            var placement = Assert.Single(room.Instances);
            Assert.Equal(("a", "x", "crate", 4f, -2), (room.Name, placement.Id, placement.Object, placement.X, placement.Depth));
            // A missing data file throws rather than returning null.
            Assert.Throws<FileNotFoundException>(() => Assets.LoadJson<RoomsDocument>("missing.json"));
        }
        finally
        {
            Assets.Root = previous;
        }
    }
}
