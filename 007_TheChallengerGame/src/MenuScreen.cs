/*
 * Drives the main menu. Loop maps Enter, Esc and clicked button ids to screen changes or quitting,
 * and DrawGUI lays out the artwork, centred logo and tagline, four buttons stacked 58 pixels apart
 * from mid-height, and version and credit lines in the bottom corners. The ids given to the
 * buttons in DrawGUI must match the cases in Loop for clicks to do anything.
 */
using TalvoVia;
using SFML.Graphics;
using SFML.Window;

namespace TheChallenger.Game;

/// <summary>The main menu: solo play, co-op, settings and quit, with the version and credits.</summary>
public sealed class MenuScreen : ScreenBase
{
    private readonly TextLabel _title = new(GameAssets.BoldFont, 72);
    private readonly TextLabel _body = new(GameAssets.MainFont, 18);
    private readonly TextLabel _small = new(GameAssets.MainFont, 13);
    private const float ColumnWidth = 400f;

    public MenuScreen(ChallengerRooms rooms) : base(rooms) { }

    public override void Loop()
    {
        // Enter starts a solo run from the keyboard; Esc quits.
        if (Engine.IsKeyPressed(Keyboard.Key.Enter)) { Rooms.Go("levels"); return; }
        if (Engine.IsKeyPressed(Keyboard.Key.Escape)) { Rooms.Quit(); return; }
        // A null or unmatched id falls through every case and does nothing.
        switch (ClickedButton())
        {
            case "solo": Rooms.Go("levels"); break;
            case "coop": Rooms.Go("lobby"); break;
            case "settings": Rooms.Go("settings"); break;
            case "quit": Rooms.Quit(); break;
        }
    }

    public override void DrawGUI()
    {
        var size = BeginFrame();
        var accent = UiTheme.Accent;
        // The scene art fills a box starting at 61% of the window's width and 28% of its height.
        BrandArt.Scene(Engine.Window, new FloatRect(size.X * 0.61f, size.Y * 0.28f, size.X * 0.38f, size.Y * 0.48f), 100);

        float logoHeight = size.Y * 0.13f;
        // The logo is capped at 720 pixels but shrinks to keep 40 pixels free on each side; a
        // 600-wide window gives 520.
        float logoWidth = Math.Min(720f, size.X - 80f);
        BrandArt.Logo(Engine.Window, new FloatRect((size.X - logoWidth) * 0.5f, logoHeight, logoWidth, 140f));
        const string tagline = "Ten levels. Five waves each.";
        float tagWidth = Measure(_body, 18, tagline);
        // Centred by using the measured width of the tagline.
        Text(_body, 18, tagline, (size.X - tagWidth) * 0.5f, logoHeight + 150f, UiTheme.TextMuted);

        // Centres the 400-pixel column; a 1280-wide window puts it at x = 440.
        float left = (size.X - ColumnWidth) * 0.5f;
        float y = size.Y * 0.5f;

        Widgets.Button(new UiButton { Id = "solo", Label = "Play solo", SubLabel = "Pick a level, tune the creatures, fight", KeyCap = "Enter", Primary = true }, left, y, ColumnWidth, accent);
        y += 58f;
        Widgets.Button(new UiButton { Id = "coop", Label = "Co-op", SubLabel = "Join a host and ready your party" }, left, y, ColumnWidth, accent);
        y += 58f;
        Widgets.Button(new UiButton { Id = "settings", Label = "Settings", SubLabel = "Display and controls" }, left, y, ColumnWidth, accent);
        y += 58f;
        Widgets.Button(new UiButton { Id = "quit", Label = "Quit", KeyCap = "Esc" }, left, y, ColumnWidth, accent);

        // Version and credits sit in the bottom corners, dim and small.
        Text(_small, 13, GameOptions.VersionLine, 24f, size.Y - 24f - 16f, UiTheme.TextDisabled);
        const string credits = "Combat: the Lufulus rules core    Rigs: CrossBone    Engine: Sysadex";
        float creditsWidth = Measure(_small, 13, credits);
        // Right-aligned by subtracting the measured width from a 24-pixel margin.
        Text(_small, 13, credits, size.X - 24f - creditsWidth, size.Y - 24f - 16f, UiTheme.TextDisabled);
    }
}
