using System.Reflection;
using System.Runtime.InteropServices;
using LufulusOnline.Simulation.Snapshot;
using SFML.Graphics;
using SFML.System;
using SFML.Window;
using TalvoVia;
using TheChallenger.Contracts;
using TheChallenger.Game;
using TheChallenger.Match;

// Every test here shares the engine's one active game, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TheChallenger.Game.Specs;

/// <summary>The client as a player meets it: the menus as ChallengerRooms joins them, and a solo match.</summary>
public sealed class ClientTests : IDisposable
{
    private readonly string _settingsPath = Path.Combine(Path.GetTempPath(), $"tc-settings-{Guid.NewGuid():N}.json");
    // A fresh user configuration folder, where the program's start looks for the settings.
    private readonly string _configHome = Path.Combine(Path.GetTempPath(), $"tc-config-{Guid.NewGuid():N}");
    private readonly string? _userConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private bool _quitting;

    private static ContentCatalog Content() => ContentLoader.Load().Catalog!;

    public void Dispose()
    {
        File.Delete(_settingsPath);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _userConfigHome);
        if (Directory.Exists(_configHome)) Directory.Delete(_configHome, true);
    }

    [Fact]
    public void Menus_reach_every_screen_and_a_config_starts_a_match_that_offers_retry()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
        var rooms = new ChallengerRooms(Content(), new ClientSettings(), ClientSettings.DefaultPath);
        Client.Run(rooms, "menu", Script(rooms));
        // Quit closed the window at the end of the script, and leaving the arena shut its match down.
        Assert.True(_quitting, "the window closed before the script ended");
        Assert.Null(rooms.Controller);
        // The next start of the program reads the saved settings back.
        Assert.Equal(rooms.Settings, Client.Start().Settings);
    }

    private IEnumerable<bool> Script(ChallengerRooms rooms)
    {
        // Each menu button leads to its room, Esc back to the menu.
        foreach (var (button, room) in new[] { ("solo", "levels"), ("coop", "lobby"), ("settings", "settings") })
        {
            foreach (var step in Client.Click<MenuScreen>(button)) yield return step;
            Assert.Equal(room, Client.Room);
            foreach (var step in Client.Wait(2)) yield return step;
            if (room == "settings") break;
            // The lobby listens for typed text while open; leaving it shuts that down.
            Assert.Equal(room == "lobby", Client.TextListened);
            foreach (var step in Client.Key(Keyboard.Key.Escape)) yield return step;
            Assert.Equal("menu", Client.Room);
            Assert.False(Client.TextListened);
        }

        // Settings: a toggle is only a working copy until Enter saves it.
        foreach (var step in Client.Click<SettingsScreen>("sound")) yield return step;
        Assert.True(rooms.Settings.SoundEnabled);
        foreach (var step in Client.Click<SettingsScreen>("size")) yield return step;
        foreach (var step in Client.Key(Keyboard.Key.Enter)) yield return step;
        Assert.False(rooms.Settings.SoundEnabled);
        Assert.Equal(1280, rooms.Settings.WindowWidth);
        foreach (var step in Client.Key(Keyboard.Key.Escape)) yield return step;

        // Enter, Right, Enter: the second level's config screen (the pointer parked off the cards, which follow hover).
        Client.Point(0, 0);
        foreach (var step in Client.Key(Keyboard.Key.Enter)) yield return step;
        foreach (var step in Client.Key(Keyboard.Key.Right)) yield return step;
        foreach (var step in Client.Key(Keyboard.Key.Enter)) yield return step;
        Assert.Equal("config", Client.Room);
        var level = rooms.SelectedLevel;
        Assert.Same(rooms.Content.Levels[1], level);

        // A bare config is below the level's minimum: Enter does not start and Start is not offered.
        foreach (var step in Client.Key(Keyboard.Key.Enter)) yield return step;
        Assert.Equal("config", Client.Room);
        Assert.DoesNotContain(Client.Hits(Client.Find<ConfigScreen>()), hit => hit.Id == "start");
        // Right raises the focused bar (first type, first trait); Esc remembers the edit.
        foreach (var step in Client.Key(Keyboard.Key.Right)) yield return step;
        foreach (var step in Client.Key(Keyboard.Key.Escape)) yield return step;
        var type = level.RosterTypesInOrder(rooms.Content.CreatureTypes)[0];
        var trait = rooms.Content.Traits.Traits[0];
        Assert.Equal(trait.StepPercent, rooms.ConfigFor(level).Percent(type, trait.Key));

        // "Just enough" makes it acceptable; Start plays it with that config and the chosen class.
        foreach (var step in Client.Key(Keyboard.Key.Enter)) yield return step;
        foreach (var step in Client.Click<ConfigScreen>("class-Assassin")) yield return step;
        foreach (var step in Client.Click<ConfigScreen>("minimum")) yield return step;
        foreach (var step in Client.Click<ConfigScreen>("start")) yield return step;
        Assert.Equal("arena", Client.Room);
        Assert.Equal(ArenaConfigPresets.Minimum(level, rooms.Content).ToJson(), rooms.ConfigFor(level).ToJson());
        foreach (var step in Client.Wait(3)) yield return step;
        var first = Assert.IsType<LocalArenaDirector>(rooms.Controller);
        Assert.Null(first.Failure);
        Assert.Equal("Assassin", first.SeatClassId);
        Assert.NotNull(first.Snapshot);

        // A finished match offers retry on the HUD; retry plays the level again in a new match.
        var hud = Client.Find<ArenaHud>();
        Assert.DoesNotContain(hud.Hits, hit => hit.Id == "retry");
        first.Session!.Abort();
        Assert.True(first.IsFinished);
        foreach (var step in Client.Click(hud.Hits, "retry")) yield return step;
        foreach (var step in Client.Wait(2)) yield return step;
        var second = Assert.IsType<LocalArenaDirector>(rooms.Controller);
        Assert.NotSame(first, second);
        Assert.False(second.IsFinished);

        // Esc leaves for the levels, Esc again for the menu, where Quit closes the game.
        foreach (var step in Client.Key(Keyboard.Key.Escape)) yield return step;
        Assert.Equal("levels", Client.Room);
        Assert.Null(rooms.Controller);
        // Leaving shut the match down: it no longer steps.
        var tick = second.Session!.CurrentTick;
        second.Advance(1f);
        Assert.Equal(tick, second.Session.CurrentTick);
        foreach (var step in Client.Key(Keyboard.Key.Escape)) yield return step;
        _quitting = true;
        foreach (var step in Client.Click<MenuScreen>("quit")) yield return step;
    }

    [Fact]
    public void Local_match_moves_the_seat_and_an_attack_damages_a_creature()
    {
        var content = Content();
        _ = new TalvoVia.Game(Program.WindowSettings(new ClientSettings()), new ChallengerRooms(content, new ClientSettings(), _settingsPath));
        var level = content.Levels[0];
        var director = new LocalArenaDirector(content, level, ArenaConfigPresets.Minimum(level, content), PlayableClasses.Warrior, seed: 7);
        try
        {
            Assert.Null(director.Failure);
            Assert.NotNull(director.ArenaLayout);
            var start = Me(director);
            director.SendInput(1f, 0f, ArenaInputFlags.Run, 0f, 0f);
            director.Advance(1f);
            Assert.True(Me(director).X > start.X + 1f, $"the seat stayed near x={start.X}");
            director.SendInput(0f, 0f, ArenaInputFlags.None, 0f, 0f);

            // Wait for the first wave, then stand beside a creature and swing at it.
            for (var i = 0; i < 300 && !director.Snapshot!.Agents.Any(a => a.IsAlive && a.TeamId != 0); i++) director.Advance(0.1f);
            var target = director.Snapshot!.Agents.First(a => a.IsAlive && a.TeamId != 0);
            for (var i = 0; i < 60; i++)
            {
                // A killed creature stays in the snapshot as a corpse, so a missing one fails here.
                var now = director.Snapshot!.Agents.First(a => a.EntityId == target.EntityId);
                if (!now.IsAlive || now.Health < target.Health) return;
                director.Session!.World.RepositionSeat(LocalArenaDirector.LocalSeatId, now.X - 1f, now.Z);
                director.SendInput(0f, 0f, ArenaInputFlags.Attack, 1f, 0f);
                director.Advance(0.1f);
            }
            Assert.Fail("six seconds of swings left the creature unhurt");
        }
        finally
        {
            director.Shutdown();
        }
    }

    [Fact]
    public void A_refused_config_stops_the_match_with_its_reason()
    {
        var content = Content();
        _ = new TalvoVia.Game(Program.WindowSettings(new ClientSettings()), new ChallengerRooms(content, new ClientSettings(), _settingsPath));
        var level = content.Levels[0];
        var director = new LocalArenaDirector(content, level, ArenaConfig.ForLevel(level.Id), PlayableClasses.Warrior);
        Assert.Contains("could not start", director.Failure);
        Assert.Equal(-1, director.SeatId);
        director.SendInput(1f, 0f, ArenaInputFlags.Attack, 1f, 0f);
        director.Advance(1f);
        Assert.Null(director.Snapshot);
    }

    [Fact]
    public void Settings_that_cannot_be_saved_stay_as_they_were_and_a_broken_file_reads_as_defaults()
    {
        File.WriteAllText(_settingsPath, "{ not json");
        Assert.Equal(new ClientSettings(), ClientSettings.Load(_settingsPath));
        // The settings path lies under a file, so no folder can be made for it.
        var rooms = new ChallengerRooms(Content(), new ClientSettings(), Path.Combine(_settingsPath, "settings.json"));
        Assert.False(rooms.RememberDisplay(1600, 900, true, false));
        Assert.Equal(new ClientSettings(), rooms.Settings);
    }

    [Fact]
    public void Options_parse_modes_and_refuse_unknown_arguments()
    {
        Assert.True(GameOptions.TryParse(["--connect", "127.0.0.1:47877", "--ready"], out var remote, out _));
        Assert.Equal((GameMode.Play, "127.0.0.1:47877", true), (remote.Mode, remote.ConnectAddress, remote.Ready));
        Assert.True(GameOptions.TryParse(["--version"], out var version, out _));
        Assert.Equal(GameMode.Version, version.Mode);
        Assert.False(GameOptions.TryParse(["--connect"], out _, out var missing));
        Assert.Contains("--connect", missing);
        Assert.Equal(2, Program.Main(["--fullscreen"]));
    }

    private static PlayerSnapshot Me(LocalArenaDirector director) =>
        director.Snapshot!.Players.Single(p => p.PlayerId == director.SeatId);
}

/// <summary>Runs the real client window and feeds it a script, one engine step per item.</summary>
internal static class Client
{
    private static TalvoVia.Game _game = null!;
    private static bool _placed;
    private static readonly MethodInfo KeyDown = Internal("HandleKeyPressed"), KeyUp = Internal("HandleKeyReleased");
    private static readonly MethodInfo ButtonDown = Internal("HandleMouseButtonPressed"), ButtonUp = Internal("HandleMouseButtonReleased");

    public static string Room => _game.ActiveRoom.RoomName;

    /// <summary>Whether anything listens for text typed into the window.</summary>
    public static bool TextListened =>
        typeof(RenderWindow).GetField("TextEntered", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_game.Window) is not null;

    /// <summary>Starts the client as a user does, through Program.Main, and closes it on its first frame; its rooms.</summary>
    public static ChallengerRooms Start()
    {
        var before = TalvoVia.Game.ActiveGame;
        var closer = Task.Run(() =>
        {
            SpinWait.SpinUntil(() => TalvoVia.Game.ActiveGame != before, 30_000);
            TalvoVia.Game.ActiveGame!.ExitAfter(0f);
        });
        Assert.Equal(0, Program.Main([]));
        closer.Wait();
        return (ChallengerRooms)TalvoVia.Game.ActiveGame!.RoomData;
    }

    public static void Run(ChallengerRooms rooms, string room, IEnumerable<bool> script)
    {
        _game = new TalvoVia.Game(Program.WindowSettings(new ClientSettings()), rooms);
        var steps = script.GetEnumerator();
        _placed = false;
        // Each room gets a driver before its own instances, so its input lands first in the step.
        _game.RoomChanged += name => new Driver(steps);
        _game.ExitAfter(120f);
        _game.LoadRoom(room);
        _game.Run();
    }

    public static T Find<T>() where T : GameObject => _game.Find<T>() ?? throw new InvalidOperationException($"no {typeof(T).Name} in room {Room}");

    public static IEnumerable<(string Id, FloatRect Rect)> Hits(ScreenBase screen)
    {
        var widgets = typeof(ScreenBase).GetProperty("Widgets", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(screen)!;
        return (IEnumerable<(string, FloatRect)>)widgets.GetType().GetField("Hits", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(widgets)!;
    }

    public static IEnumerable<bool> Wait(int steps) => Enumerable.Repeat(true, steps);

    public static IEnumerable<bool> Key(Keyboard.Key key)
    {
        KeyDown.Invoke(_game, [key]);
        yield return true;
        KeyUp.Invoke(_game, [key]);
        yield return true;
    }

    public static IEnumerable<bool> Click<T>(string id) where T : ScreenBase
    {
        yield return true;
        foreach (var step in Click(Hits(Find<T>()), id)) yield return step;
    }

    /// <summary>Waits (at most a second) for the button to be drawn, then clicks it.</summary>
    public static IEnumerable<bool> Click(IEnumerable<(string Id, FloatRect Rect)> hits, string id)
    {
        for (var wait = 0; !hits.Any(hit => hit.Id == id); wait++)
        {
            if (wait == 60) throw new InvalidOperationException($"no button '{id}' in room {Room}");
            yield return true;
        }
        var rect = hits.First(hit => hit.Id == id).Rect;
        Point(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2);
        yield return true;
        ButtonDown.Invoke(_game, [Mouse.Button.Left]);
        yield return true;
        ButtonUp.Invoke(_game, [Mouse.Button.Left]);
        yield return true;
    }

    /// <summary>Moves the real pointer to a point of the GUI canvas.</summary>
    public static void Point(float x, float y) =>
        sfMouse_setPositionRenderWindow(new Vector2i((int)(x * _game.UiScale), (int)(y * _game.UiScale)), WindowPointer());

    private static IntPtr WindowPointer() =>
        (IntPtr)typeof(RenderWindow).BaseType!.GetProperty("CPointer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_game.Window)!;

    private static MethodInfo Internal(string name) =>
        typeof(TalvoVia.Game).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!;

    [DllImport("libcsfml-graphics.so.2.5")]
    private static extern void sfMouse_setPositionRenderWindow(Vector2i position, IntPtr relativeTo);

    [DllImport("libcsfml-graphics.so.2.5")]
    private static extern void sfRenderWindow_setPosition(IntPtr window, Vector2i position);

    /// <summary>
    /// Steps the script. The engine clears input edges once a frame, but a frame may run two steps:
    /// an edge the script made in the last step is cleared first, so each press is seen once, as a real one is.
    /// </summary>
    private sealed class Driver(IEnumerator<bool> steps) : GameObject("", false)
    {
        public override void Loop()
        {
            // The whole window on the screen, so the pointer can reach every button.
            if (!_placed) sfRenderWindow_setPosition(WindowPointer(), new Vector2i(0, 0));
            _placed = true;
            foreach (var input in new[] { "keyboard", "mouseButtons" })
            {
                var state = typeof(TalvoVia.Game).GetField(input, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Engine)!;
                state.GetType().GetMethod("EndFrame")!.Invoke(state, null);
            }
            steps.MoveNext();
        }
    }
}
