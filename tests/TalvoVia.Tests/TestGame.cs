/*
 * Shared helpers for the engine tests. TestRooms hands each room's design to a delegate the test
 * supplies. Probe is an instance that counts steps and GUI draws, records collisions and draw
 * order, and runs a per-step callback. TestGame builds a 320x240 game without vsync, loads a room
 * and runs it for a set time. The assembly attribute stops the tests from running in parallel.
 */
using SFML.System;
using TalvoVia;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalvoVia.Specs;

/// <summary>Rooms whose design is a test's delegate; rooms.json adds its placements to "yard".</summary>
internal sealed class TestRooms(Action<string> design) : RoomData
{
    public override IReadOnlyList<string> GetRooms() => ["test", "yard"];

    /// <summary>
    /// Called with the room name each time a room is designed, including replays after a reload.
    /// </summary>
    protected override void SetDesign(string roomName) => design(roomName);
}

/// <summary>A test instance that counts its steps and records its draws.</summary>
internal class Probe : GameObject
{
    public Probe(string image = "", bool collide = false, int depth = 0, List<string>? draws = null, string name = "") : base(image, collide)
    {
        Depth = depth;
        Draws = draws;
        Name = name;
    }

    public List<string>? Draws { get; }
    public string Name { get; }
    public int Steps { get; private set; }
    public int GuiDraws { get; private set; }
    public List<GameObject> Hits { get; } = [];
    public Action<Probe>? OnStep { get; set; }

    public Alarm NewAlarm(Action fire) => CreateAlarm(fire);

    public override void Loop()
    {
        Steps++;
        OnStep?.Invoke(this);
    }

    public override void Draw()
    {
        // Probes given the same list append their names in draw order.
        Draws?.Add(Name);
        base.Draw();
    }

    /// <summary>
    /// Counts GUI draws without calling the base method.
    /// </summary>
    public override void DrawGUI() => GuiDraws++;

    public override void Collision(GameObject other) => Hits.Add(other);
}


/// <summary>
/// Collides and carries a weight for the pushing rules; it starts at the given position.
/// </summary>
internal sealed class WeightedPusher : Probe, IPusher
{
    public WeightedPusher(uint weight, float x, float y) : base("player", true)
    {
        Weight = weight;
        Position = new Vector2f(x, y);
    }

    public uint Weight { get; }
}

/// <summary>
/// Adds nothing to Probe; the interface alone marks it as stepping while the game is paused.
/// </summary>
internal sealed class PausedStepper : Probe, IStepWhilePaused
{
}

internal static class TestGame
{
    public static Game Make(Action<string> design, string room = "test", GameSettings? settings = null)
    {
        var game = new Game(settings ?? new GameSettings { Width = 320, Height = 240, VSync = false }, new TestRooms(design));
        game.LoadRoom(room);
        return game;
    }

    public static void RunFor(this Game game, float seconds, string? screenshot = null)
    {
        game.ExitAfter(seconds, screenshot);
        game.Run();
    }

    public static string TempDir()
    {
        // A fresh folder under the system temp directory for each call.
        var path = Path.Combine(Path.GetTempPath(), "talvovia-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>The PNG's size from its header, or (0, 0) when it is no PNG.</summary>
    public static (int Width, int Height) PngSize(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // A PNG's width sits big-endian at bytes 16–19 and its height at bytes 20–23, inside the
        // IHDR chunk; a 48-pixel width reads as 0, 0, 0, 48.
        return bytes.Length > 24 && bytes[1] == 'P' && bytes[2] == 'N' && bytes[3] == 'G'
            ? ((bytes[16] << 24) | (bytes[17] << 16) | (bytes[18] << 8) | bytes[19], (bytes[20] << 24) | (bytes[21] << 16) | (bytes[22] << 8) | bytes[23])
            : (0, 0);
    }
}
