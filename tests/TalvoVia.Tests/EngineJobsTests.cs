/*
 * Runs a real Game for short spans to check the engine's per-frame work: stepping and drawing
 * instances, pausing, collision push-out, linecasts, screenshots and instance captures, scene data
 * with hot reload, text labels, the RTS camera, particles and lighting. Each test creates its
 * objects in the callback given to TestGame.Make, keeps them in outer locals, runs with RunFor,
 * and then asserts on the game's state or on PNG files in a temp directory.
 */
using SFML.Graphics;
using SFML.System;
using TalvoVia;

namespace TalvoVia.Specs;

/// <summary>The engine's jobs through a running <see cref="Game"/> (needs a display; CI runs under xvfb).</summary>
public sealed class EngineJobsTests
{
    [Fact]
    public void A_room_steps_its_objects_draws_them_by_depth_and_drops_destroyed_ones()
    {
        var draws = new List<string>();
        Probe? back = null, front = null, middle = null, doomed = null;
        var alarmFired = 0;
        var game = TestGame.Make(_ =>
        {
            back = new Probe(depth: 5, draws: draws, name: "back");
            front = new Probe(depth: -5, draws: draws, name: "front");
            middle = new Probe(depth: 0, draws: draws, name: "middle");
            doomed = new Probe { OnStep = self => self.Destroy() };
            // The alarm on back is started with 3, and within the 0.3 s run it fires exactly once.
            back.NewAlarm(() => alarmFired++).Start(3);
        });

        game.RunFor(0.3f);

        // Every surviving probe steps the same number of times, and more than three times.
        Assert.True(back!.Steps > 3 && front!.Steps == back.Steps && middle!.Steps == back.Steps);
        Assert.Equal(1, alarmFired);
        // Draws run from depth 5 down to -5, so the highest depth draws first. Only the first
        // three recorded draws are checked.
        Assert.Equal(["back", "middle", "front"], draws.Take(3));
        Assert.True(middle.GuiDraws > 0);
        // The doomed probe destroys itself in its first step and never steps again. That leaves
        // three probes, and lookups by id, by type and through FindAll no longer see it.
        Assert.Equal(1, doomed!.Steps);
        Assert.Equal(3, game.CountOf<Probe>());
        Assert.DoesNotContain(doomed, game.FindAll<Probe>());
        Assert.Null(game.FindInstance(doomed.InstanceId));
        Assert.Same(front, game.FindInstance(front.InstanceId));
        // Find returns back, the first probe created.
        Assert.Same(back, game.Find<Probe>());
        Assert.Null(game.StudioBridge);
    }

    [Fact]
    public void A_paused_game_steps_only_the_objects_that_step_while_paused()
    {
        PausedStepper? pauser = null;
        Probe? other = null;
        var game = TestGame.Make(_ =>
        {
            // The pauser sets IsPaused in its first step and, as a PausedStepper, keeps stepping.
            // The other probe, created after it, gets no steps at all, so the pause takes effect
            // in the same frame it is set.
            pauser = new PausedStepper { OnStep = self => self.Engine.IsPaused = true };
            other = new Probe();
        });

        game.RunFor(0.2f);

        Assert.True(pauser!.Steps > 1);
        Assert.Equal(0, other!.Steps);
    }

    [Fact]
    public void Overlapping_pushers_collide_and_separate_by_weight()
    {
        WeightedPusher? light = null, heavy = null;
        Probe? bystander = null;
        var game = TestGame.Make(_ =>
        {
            light = new WeightedPusher(1, 100, 100);
            heavy = new WeightedPusher(3, 110, 100);
            // The bystander sits far below the pushers at y 300, so nothing touches it.
            bystander = new Probe("player", collide: true) { Position = new Vector2f(100, 300) };
        });

        game.RunFor(0.1f);

        Assert.Contains(heavy, light!.Hits);
        Assert.Contains(light, heavy!.Hits);
        Assert.False(light.CollisionMask.Bounds.Intersects(heavy.CollisionMask.Bounds));
        // 22 px of overlap: the light one takes 3/4 of it, the heavy one 1/4.
        Assert.Equal(83.5f, light.Position.X, 2);
        // Traced: light moves 22 × 3/4 = 16.5 to 83.5 and heavy moves 22 × 1/4 = 5.5 to 115.5,
        // which leaves them no longer overlapping.
        Assert.Equal(115.5f, heavy.Position.X, 2);
        Assert.Empty(bystander!.Hits);
    }

    [Fact]
    public void A_linecast_returns_the_nearest_collider_it_crosses()
    {
        Probe? near = null, far = null;
        var game = TestGame.Make(_ =>
        {
            // Far is created before near, so the result shows the nearest collider wins rather
            // than the first created. The probe at x 50 has no collision and is crossed without a
            // hit.
            far = new Probe("wall", collide: true) { Position = new Vector2f(200, 0) };
            near = new Probe("wall", collide: true) { Position = new Vector2f(100, 0) };
            new Probe("wall") { Position = new Vector2f(50, 0) };
        });

        // A short run puts the instances in place before the casts.
        game.RunFor(0.05f);

        // The line at y 16 crosses the walls. The hit point is near's left edge at x 100.
        Assert.True(game.TryLinecast(new Vector2f(0, 16), new Vector2f(300, 16), out var hit));
        Assert.Same(near, hit.Object);
        Assert.Equal(100f, hit.Point.X, 2);
        // Filtering out near makes far the hit. At y 100 the line misses every collider.
        Assert.True(game.TryLinecast(new Vector2f(0, 16), new Vector2f(300, 16), out hit, other => other != near));
        Assert.Same(far, hit.Object);
        Assert.False(game.TryLinecast(new Vector2f(0, 100), new Vector2f(300, 100), out _));
    }

    [Fact]
    public void ExitAfter_saves_the_last_frame_and_CaptureInstances_renders_the_chosen_instances()
    {
        var dir = TestGame.TempDir();
        var capture = Path.Combine(dir, "capture.png");
        var game = TestGame.Make(_ =>
        {
            new Probe("crate") { Position = new Vector2f(60, 60), SceneInstanceId = "crate-a" };
            // In its first step the second probe captures the crate by its scene id written in
            // another case, so the id lookup ignores case. The 48×48 result includes 8 px of
            // padding on each side.
            new Probe { OnStep = self => { if (self.Steps == 1) self.Engine.CaptureInstances(["CRATE-A"], capture, padding: 8); } };
        });

        // The second argument saves the last frame to a PNG at the window's 320×240 size.
        game.RunFor(0.2f, Path.Combine(dir, "shot.png"));

        Assert.Equal((320, 240), TestGame.PngSize(Path.Combine(dir, "shot.png")));
        Assert.Equal((48, 48), TestGame.PngSize(capture));
        // An id that matches no instance throws instead of writing an empty capture.
        Assert.Throws<InvalidOperationException>(() => game.CaptureInstances(["nobody"], capture));
    }

    [Fact]
    public void Scene_data_places_the_rooms_objects_and_a_changed_file_replays_the_room()
    {
        var root = TestGame.TempDir();
        // Copies the test resources into a temp root, so the test can edit rooms.json without
        // touching the build output.
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, ".Resources"), "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(root, Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, ".Resources"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }

        var rooms = Path.Combine(root, ".Data", "rooms.json");
        var edited = false;
        var replays = 0;
        var game = TestGame.Make(_ =>
        {
            replays++;
            new Probe { OnStep = self =>
            {
                // After 0.2 s the probe renames crate-1 to crate-3 in the watched file, once. With
                // WatchSceneData the room replays, so the setup callback runs a second time.
                if (!edited && self.Engine.ElapsedSeconds > 0.2f)
                {
                    edited = true;
                    File.WriteAllText(rooms, File.ReadAllText(rooms).Replace("\"crate-1\"", "\"crate-3\""));
                }
            } };
        }, "yard", new GameSettings { Width = 320, Height = 240, AssetsRoot = root, WatchSceneData = true });

        game.RunFor(1.5f);

        // Two runs of the callback: the first room load and the reload after the edit.
        Assert.Equal(2, replays);
        var placed = game.ActiveRoom.Instances_SortedByCreation.Values.Where(i => i.SceneInstanceId is not null).ToDictionary(i => i.SceneInstanceId!);
        // After the reload crate-1 is gone and crate-3 is placed. Mask sizes and collision come
        // from the scene data.
        Assert.Equal(["crate-2", "crate-3", "wall-1", "wall-2"], placed.Keys.Order());
        Assert.Equal(new Vector2f(64, 64), placed["crate-2"].CollisionMask.Size);
        Assert.Equal(new Vector2f(32, 192), placed["wall-1"].CollisionMask.Size);
        Assert.True(placed["wall-1"].HasCollision);
        Assert.False(placed["crate-3"].HasCollision);
    }

    [Fact]
    public void A_text_label_measures_and_draws_its_text_in_the_font()
    {
        float shortWidth = 0, longWidth = 0;
        var game = TestGame.Make(_ => new Probe { OnStep = self =>
        {
            // The same label is measured with two values, so the second width shows that changing
            // Value re-measures the text.
            var label = new TextLabel(new FontAsset("Inter-Regular.otf"), 20) { Value = "Hi" };
            shortWidth = label.GlobalBounds.Width;
            label.Value = "Hello there";
            longWidth = label.GlobalBounds.Width;
            label.Draw();
        } });

        game.RunFor(0.05f);

        Assert.True(shortWidth > 0 && longWidth > shortWidth * 2);
        // A missing font throws as soon as the label is created.
        Assert.Throws<FileNotFoundException>(() => new TextLabel(new FontAsset("no-such-font.ttf"), 12));
    }

    [Fact]
    public void The_rts_camera_zooms_with_the_wheel_within_its_sizes_and_bounds()
    {
        var sizes = new List<Vector2f>();
        RtsCameraController? controller = null;
        var game = TestGame.Make(_ => new Probe { OnStep = self =>
        {
            // The controller is created once, on the first step. Edge, drag and keyboard scrolling
            // are off, so only the wheel changes the view.
            controller ??= new RtsCameraController(self.Engine.Camera)
            {
                Bounds = new FloatRect(0, 0, 1000, 1000), MinViewSize = new Vector2f(100, 75), MaxViewSize = new Vector2f(2000, 1500),
                EnableEdgeScroll = false, EnableDragPan = false, EnableKeyboardScroll = false,
            };
            // Step 1 scrolls +20 and step 2 scrolls −40.
            if (self.Steps is 1 or 2) self.Engine.HandleMouseWheelScrolled(self.Steps == 1 ? 20 : -40);
            controller.Update(self.Engine.DeltaSeconds);
            if (self.Steps <= 2) sizes.Add(self.Engine.Camera.Size);
        } });

        game.RunFor(0.1f);

        // +20 zooms in to the minimum 100×75. −40 zooms out, but the 1000-wide bounds cap the view
        // at 1000×750, below the 2000×1500 maximum.
        Assert.Equal(new Vector2f(100, 75), sizes[0]);
        Assert.Equal(new Vector2f(1000, 750), sizes[1]);
        // A 1000-wide view fits the bounds only when centred at X 500. Y may range from 750 / 2 =
        // 375 to 1000 − 375 = 625.
        Assert.InRange(game.Camera.Position.X, 500, 500);
        Assert.InRange(game.Camera.Position.Y, 375, 625);
    }

    [Fact]
    public void Particles_burst_then_fade_out()
    {
        var aliveAfterBurst = 0;
        var game = TestGame.Make(_ => new Probe { OnStep = self =>
        {
            if (self.Steps == 1)
            {
                // More than the pool holds: the full pool reuses its slots instead of growing.
                self.Engine.Particles.Burst(new Vector2f(50, 50), self.Engine.Particles.Capacity + 6, Color.White, life: 0.1f);
                aliveAfterBurst = self.Engine.Particles.AliveCount;
            }
        } });

        game.RunFor(0.4f);

        // Asking for Capacity + 6 leaves exactly Capacity alive. After 0.4 s every particle, each
        // with a 0.1 s life, has gone.
        Assert.Equal(game.Particles.Capacity, aliveAfterBurst);
        Assert.Equal(0, game.Particles.AliveCount);
    }

    [Fact]
    public void The_lighting_layer_casts_rays_that_solids_block_under_bloom()
    {
        LightingLayer? lighting = null;
        var dir = TestGame.TempDir();
        var game = TestGame.Make(_ =>
        {
            new Probe("wall", collide: true) { Position = new Vector2f(140, 100) };
            // The wall at x 140 lies beside the light at (100, 116) within its radius of 120, so
            // some rays hit it.
            lighting = new LightingLayer(320, 240) { LightProvider = lights => lights.Add(new Light(new Vector2f(100, 116), 120, Color.White)) };
        });
        // Bloom is set after the room is built and before the run, so the saved frame goes through
        // it.
        game.PostProcess = new Bloom();

        game.RunFor(0.2f, Path.Combine(dir, "lit.png"));

        Assert.True(lighting!.RaysCastThisFrame > 0);
        // Some rays are blocked but not all, so the wall casts a shadow without covering the whole
        // light.
        Assert.InRange(lighting.BlockedRaysThisFrame, 1, lighting.RaysCastThisFrame - 1);
        Assert.Equal((320, 240), TestGame.PngSize(Path.Combine(dir, "lit.png")));
    }
}
