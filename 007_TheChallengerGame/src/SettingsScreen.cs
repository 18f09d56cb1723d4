/*
 * Lets the player edit window size, display mode and sound in local fields, and writes them only
 * when Save is chosen. The constructor seeds those fields from rooms.Settings. Loop maps a pressed
 * key or a clicked button id to a change. DrawGUI draws buttons whose ids match the cases in Loop,
 * so an id must be renamed in both places. Saving passes the chosen size and flags to
 * Rooms.RememberDisplay and shows a status line coloured by the result.
 */
using TalvoVia;
using SFML.Window;

namespace TheChallenger.Game;

public sealed class SettingsScreen : ScreenBase
{
    /// <summary>
    /// Entry (0, 0) is shown as the automatic size. The constructor may append the saved size, so
    /// the list can hold five entries.
    /// </summary>
    private readonly List<(int Width, int Height)> _sizes = [(0, 0), (1280, 720), (1600, 900), (1920, 1080)];
    private readonly TextLabel _heading = new(GameAssets.BoldFont, 30);
    private readonly TextLabel _body = new(GameAssets.MainFont, 17);
    private int _size;
    private bool _fullscreen;
    private bool _sound;
    private string _status = "Display changes take effect next time you launch the game.";
    private bool _saveFailed;

    public SettingsScreen(ChallengerRooms rooms) : base(rooms)
    {
        var current = (rooms.Settings.WindowWidth, rooms.Settings.WindowHeight);
        // Appending a saved size that isn't in the list keeps it selectable, so IndexOf on the
        // next line never returns -1.
        if (!_sizes.Contains(current)) _sizes.Add(current);
        _size = _sizes.IndexOf(current);
        _fullscreen = rooms.Settings.Fullscreen;
        _sound = rooms.Settings.SoundEnabled;
    }

    public override void Loop()
    {
        if (Engine.IsKeyPressed(Keyboard.Key.Escape)) { Rooms.Go("menu"); return; }
        // Enter is checked first, so ClickedButton is not consulted in a frame where Enter is
        // pressed.
        switch (Engine.IsKeyPressed(Keyboard.Key.Enter) ? "save" : ClickedButton())
        {
            // Cycles through the list and wraps: with four entries, index 3 goes back to 0.
            case "size": _size = (_size + 1) % _sizes.Count; break;
            case "mode": _fullscreen = !_fullscreen; break;
            case "sound": _sound = !_sound; break;
            case "save":
                var (width, height) = _sizes[_size];
                // A false result sets the error flag, which also switches the status text to the
                // Invalid colour in DrawGUI.
                _saveFailed = !Rooms.RememberDisplay(width, height, _fullscreen, _sound);
                _status = _saveFailed ? "Could not save settings. Your previous settings are still in use." : "Saved. Display changes take effect next time you launch the game.";
                break;
            case "back": Rooms.Go("menu"); break;
        }
    }

    public override void DrawGUI()
    {
        // Centres an 880-pixel-wide layout: with a 1280-wide frame, x is 200.
        var x = (BeginFrame().X - 880f) * 0.5f;
        Text(_heading, 30, "Settings", x, 70, UiTheme.Text);
        Widgets.Button(new UiButton { Id = "mode", Label = _fullscreen ? "Fullscreen" : "Windowed", SubLabel = "Click to change display mode" }, x, 160, 400, UiTheme.Accent);
        var (width, height) = _sizes[_size];
        Widgets.Button(new UiButton { Id = "size", Label = width == 0 ? "Window size: automatic" : $"Window size: {width} x {height}", SubLabel = _fullscreen ? "Fullscreen uses your desktop resolution" : "Click to cycle window sizes" }, x, 220, 400, UiTheme.Accent);
        Widgets.Button(new UiButton { Id = "sound", Label = _sound ? "Sound effects: on" : "Sound effects: off", SubLabel = "Applies when saved" }, x, 290, 400, UiTheme.Accent);
        var controls = new[] { "WASD   Move", "Shift   Sprint", "Space   Jump", "Left mouse   Attack toward the cursor", "1–5   Use a hotbar skill at the cursor", "Mouse wheel   Zoom", "Esc   Leave the arena / go back" };
        Text(_body, 17, "CONTROLS", x + 460, 155, UiTheme.Accent);
        for (var i = 0; i < controls.Length; i++) Text(_body, 17, controls[i], x + 460, 200 + i * 34, UiTheme.Text);
        Text(_body, 15, _status, x, 510, _saveFailed ? UiTheme.Invalid : UiTheme.TextMuted);
        Widgets.Button(new UiButton { Id = "save", Label = "Save", KeyCap = "Enter", Primary = true }, x, 565, 260, UiTheme.Accent);
        Widgets.Button(new UiButton { Id = "back", Label = "Back", KeyCap = "Esc" }, x + 280, 565, 260, UiTheme.Accent);
    }
}
