// The README example: a Game given its settings and a RoomData with a few objects.
// Run: dotnet run --project 004_TalvoVia/example [-- screenshot.png]  (with a screenshot path it saves one after 2 s and exits)
using SFML.Graphics;
using SFML.System;
using TalvoVia;

var game = new Game(new GameSettings { Title = "TalvoVia example", Width = 800, Height = 600, BackgroundColor = new Color(70, 90, 80), WatchSceneData = true }, new Yard());
game.PostProcess = new Bloom();
game.LoadRoom("yard");
if (args.Length > 0) game.ExitAfter(2f, args[0]);
game.Run();

// The room's code-made objects; rooms.json adds its crates and walls (.Resources/.Data).
sealed class Yard : RoomData
{
    public override IReadOnlyList<string> GetRooms() => ["yard"];

    protected override void SetDesign(string room)
    {
        new Player { Position = new Vector2f(160, 300) };
        new Lamp { Depth = -100 };
        new Caption();
    }
}

// Walks right and pushes crates aside; sparks fly on contact.
sealed class Player() : GameObject("player", true), IPusher
{
    public uint Weight => 1;
    public override void Loop() => Position += new Vector2f(60f * Engine.DeltaSeconds, 0f);
    public override void Collision(GameObject other) => Engine.Particles.Burst(Position, 2, new Color(255, 230, 90));
}

// Heavier than the player, so it moves less when pushed.
[SceneObjectType("crate")]
sealed class Crate(SceneObjectContext scene) : GameObject(scene.Definition.Sprite ?? "crate", true), IPusher
{
    public uint Weight => 3;
}

// A warm light above the player; walls and crates cast shadows.
sealed class Lamp : LightingLayer
{
    public Lamp() : base(800, 600) => OccluderFilter = solid => solid is not Player;

    protected override void GatherLights(List<Light> lights) =>
        lights.Add(new Light(Engine.Find<Player>()!.Position + new Vector2f(0f, -60f), 300f, new Color(255, 220, 160), GlowRadius: 48f));
}

sealed class Caption() : GameObject("", false)
{
    private readonly TextLabel label = new(new FontAsset("Inter-Regular.otf"), 28) { Value = "Hello, TalvoVia" };

    public override void DrawGUI()
    {
        label.Position = new Vector2f(24f, 20f);
        label.Draw();
    }
}
