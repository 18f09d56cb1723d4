using TalvoVia;
using TheChallenger.Contracts;

namespace TheChallenger.Game;

/// <summary>
/// The game's rooms (menu, levels, config, lobby, settings, arena) and what the screens share:
/// the content, the chosen level, class and configs, the settings and the match being played.
/// Leaving a room shuts down what it owned (the lobby's connection, the arena's controller).
/// </summary>
public sealed class ChallengerRooms : RoomData
{
    public static readonly IReadOnlyList<string> RoomNames = ["menu", "levels", "config", "lobby", "settings", "arena"];

    private readonly string _settingsPath;
    private readonly Dictionary<string, ArenaConfig> _configs = new(StringComparer.Ordinal);
    private LobbyScreen? _lobby;
    private RemoteArenaDirector? _enteringRemote;
    private ArenaConfig? _playing;

    public ChallengerRooms(ContentCatalog content, ClientSettings settings, string settingsPath)
    {
        Content = content;
        Settings = settings;
        _settingsPath = settingsPath;
        SelectedLevel = content.Levels[0];
    }

    public ContentCatalog Content { get; }
    public ClientSettings Settings { get; private set; }
    public LevelDefinition SelectedLevel { get; private set; }
    public string ClassId { get; private set; } = PlayableClasses.Warrior;
    /// <summary>The co-op host last connected to (or given with --connect).</summary>
    public string ConnectAddress { get; set; } = "127.0.0.1:47877";
    /// <summary>The lobby connects to <see cref="ConnectAddress"/> as soon as it opens.</summary>
    public bool AutoConnect { get; init; }
    /// <summary>The lobby readies the seat as soon as the host accepts it.</summary>
    public bool SmokeReady { get; init; }
    /// <summary>The arena's match, local or remote; null outside the arena.</summary>
    public IArenaController? Controller { get; private set; }

    public override IReadOnlyList<string> GetRooms() => RoomNames;

    /// <summary>Switches room; from a remote match, "levels" leads back to the lobby.</summary>
    public void Go(string room)
    {
        if (room == "levels" && Controller is RemoteArenaDirector) room = "lobby";
        Leave();
        TalvoVia.Game.ActiveGame!.LoadRoom(room);
    }

    public void Quit()
    {
        Leave();
        TalvoVia.Game.ActiveGame?.Close();
    }

    /// <summary>Plays the last level again with the same config; after a remote match, back to the lobby.</summary>
    public void Retry()
    {
        if (Controller is RemoteArenaDirector) Go("lobby");
        else Go(_playing is null ? "levels" : "arena");
    }

    public void SelectLevel(LevelDefinition level) => SelectedLevel = level;

    /// <summary>The config last remembered for the level, else every bar at +0 %.</summary>
    public ArenaConfig ConfigFor(LevelDefinition level) =>
        _configs.TryGetValue(level.Id, out var config) ? config : ArenaConfig.ForLevel(level.Id) with { CapsVersion = Content.Traits.CapsVersion };

    public void RememberConfig(ArenaConfig config) => _configs[config.LevelId] = config;

    /// <summary>Remembers the config and plays the selected level with it.</summary>
    public void StartLevel(ArenaConfig config)
    {
        RememberConfig(config);
        _playing = config;
        Go("arena");
    }

    public void SelectClass(string classId) => ClassId = PlayableClasses.Canonical(classId) ?? ClassId;

    /// <summary>Stores the display and sound choices; false (and nothing changed) when they cannot be saved.</summary>
    public bool RememberDisplay(int width, int height, bool fullscreen, bool sound)
    {
        var next = Settings with { WindowWidth = width, WindowHeight = height, Fullscreen = fullscreen, SoundEnabled = sound };
        if (!next.TrySave(_settingsPath)) return false;
        Settings = next;
        return true;
    }

    /// <summary>Takes over a seated connection from the lobby and plays its match in the arena.</summary>
    public void EnterRemote(RemoteArenaDirector director)
    {
        _enteringRemote = director;
        Go("arena");
    }

    private void Leave()
    {
        _lobby?.Shutdown();
        _lobby = null;
        Controller?.Shutdown();
        Controller = null;
    }

    protected override void SetDesign(string roomName)
    {
        switch (roomName)
        {
            case "menu": _ = new MenuScreen(this); break;
            case "levels": _ = new LevelSelectScreen(this); break;
            case "config": _ = new ConfigScreen(this); break;
            case "lobby": _lobby = new LobbyScreen(this); break;
            case "settings": _ = new SettingsScreen(this); break;
            case "arena": BuildArena(); break;
        }
    }

    private void BuildArena()
    {
        IArenaController controller;
        if (_enteringRemote is { } remote)
        {
            _enteringRemote = null;
            controller = remote;
            // The director was made in the lobby room; this keeps pumping its connection here.
            _ = new StepRelay(remote.Loop);
        }
        else
        {
            controller = new LocalArenaDirector(Content, SelectedLevel, _playing ?? ConfigFor(SelectedLevel), ClassId);
        }
        Controller = controller;
        _ = new ArenaLayer(controller);
        var hud = new ArenaHud(controller);
        _ = new UnitLayer(controller);
        _ = new SkillFeedbackLayer(controller);
        _ = new ArenaSoundLayer(controller);
        _ = new CameraRig(controller);
        _ = new ArenaInputReader(controller, controller, this, hud);
    }

    /// <summary>Runs an action each step, for an object that lives outside the current room.</summary>
    private sealed class StepRelay(Action step) : GameObject("", false)
    {
        public override void Loop() => step();
        public override void Draw() { }
    }
}
