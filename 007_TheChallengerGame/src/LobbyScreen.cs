/*
 * Runs the co-op lobby. It edits a host address and a player name through window text events,
 * connects a RemoteArenaDirector, toggles ready, and hands the director to Rooms.EnterRemote once
 * the room has started and a snapshot has arrived. In browse mode the address names a room
 * directory instead: listing and room creation run as tasks that Loop polls each frame, and a room
 * that is picked or created is joined by pairing its port with the directory's host. Each Loop
 * pumps the connection, drops a failed director, polls the tasks, checks for the start, and only
 * then handles clicks. Shutdown cancels pending requests, detaches the text handler and closes any
 * connection still held.
 */
using TalvoVia;
using SFML.Window;
using TheChallenger.Contracts;
using TheChallenger.Match;
using TheChallenger.Net;

namespace TheChallenger.Game;

/// <summary>Joins a remote match server, waits for all seats to ready up, then enters the arena.</summary>
public sealed class LobbyScreen : ScreenBase
{
    private readonly TextLabel _title = new(GameAssets.BoldFont, 36);
    private readonly TextLabel _text = new(GameAssets.MainFont, 18);
    private string _address;
    private string _name = "Challenger";
    /// <summary>
    /// Which field, "address" or "name", receives typed text; null means neither does.
    /// </summary>
    private string? _field;
    private string? _error;
    private RemoteArenaDirector? _remote;
    /// <summary>
    /// _attached records that EnterText is subscribed, _autoTried limits auto-connect to one try,
    /// and _browse switches the right panel between the directory and the current room.
    /// </summary>
    private bool _attached, _ready, _autoTried, _browse;
    private Task<RoomListing>? _listingTask;
    /// <summary>
    /// A non-null task is a request in flight. It is set back to null by PollDirectory once it
    /// completes.
    /// </summary>
    private Task<RoomCreated>? _createTask;
    // Cancelled when the screen closes, so a directory request still in flight does not outlive it.
    private readonly CancellationTokenSource _stop = new();
    private bool DirectoryBusy => _listingTask is not null || _createTask is not null;

    /// <summary>
    /// Set by the last refresh or create; JoinListed reuses its host for the room's port.
    /// </summary>
    private ServerEndpoint _directory;
    private RoomInfo[] _listed = Array.Empty<RoomInfo>();
    /// <summary>
    /// One-based level number for a new room, stepped by the "level" button.
    /// </summary>
    private int _createLevel = 1;
    /// <summary>
    /// Zero-based page of the listing, four rooms per page.
    /// </summary>
    private int _page;

    public LobbyScreen(ChallengerRooms rooms)
        : base(rooms)
    {
        _address = rooms.ConnectAddress;
    }

    public override void Loop()
    {
        // Subscribed on the first Loop rather than in the constructor; Shutdown removes it.
        if (!_attached) { Engine.Window.TextEntered += EnterText; _attached = true; }
        if (Engine.IsKeyPressed(Keyboard.Key.Escape)) { Rooms.Go("menu"); return; }
        if (Rooms.AutoConnect && !_autoTried) { _autoTried = true; Connect(); }
        // Pumping here lets join replies and room updates arrive while the lobby is showing.
        _remote?.Connection.Pump();
        // A refused join, a wrong address or a lost connection keeps its reason and frees the form.
        if (_remote?.Failure is { } failure) { _error = failure; _remote.Shutdown(); _remote = null; _ready = false; }
        PollDirectory();
        // Waits for a snapshot as well as the start flag. _remote is cleared before the handoff so
        // this screen's Shutdown does not close a connection Rooms now owns.
        if (_remote?.Connection.Room is { Started: true } && _remote.Snapshot is not null)
        {
            var director = _remote;
            _remote = null;
            Rooms.EnterRemote(director);
            return;
        }
        // Guarded by !_ready because SetReady toggles; without the guard the next frame would turn
        // ready back off.
        if (Rooms.SmokeReady && !_ready && _remote?.Connection.Accepted is not null)
            SetReady();
        string? clicked = ClickedButton();
        switch (clicked)
        {
            case "address": _field = "address"; break;
            case "name": _field = "name"; break;
            case "connect": Connect(); break;
            case "ready": SetReady(); break;
            case "warrior": Rooms.SelectClass("Warrior"); break;
            case "assassin": Rooms.SelectClass("Assassin"); break;
            case "back": Rooms.Go("menu"); break;
            case "browse":
                // Browse cannot be toggled while a directory request is pending.
                if (DirectoryBusy) break;
                _browse = !_browse;
                _error = null;
                // Offer the local directory, not whatever address the remembered room happened to use.
                _listed = Array.Empty<RoomInfo>();
                // Leaving browse restores the remembered direct address.
                _address = _browse ? "127.0.0.1:47878" : Rooms.ConnectAddress;
                break;
            case "refresh":
                RefreshDirectory();
                break;
            case "level":
                // Cycles through 1..Count: with 10 levels, 10 % 10 + 1 = 1 and 3 % 10 + 1 = 4. The
                // Single call below needs exactly one level with that number.
                _createLevel = _createLevel % Rooms.Content.Levels.Count + 1;
                break;
            case "page":
                // The page count is the ceiling of Length / 4, with at least 1. For 9 rooms that
                // is 3 pages, so page index 2 steps back to 0; an empty list stays on 0.
                _page = (_page + 1) % Math.Max(1, (_listed.Length + 3) / 4);
                break;
            // If the guard fails, the click falls to default, which ignores it without an error.
            case "create" when !DirectoryBusy && ServerEndpoint.TryParse(_address, out _directory):
                _createTask = RoomDirectoryClient.CreateAsync(
                    _directory,
                    new CreateRoomRequest(_createLevel, ArenaSimulation.SimCoreToken,
                        // The creator's configuration for the level is forwarded as it stands.
                        Rooms.ConfigFor(Rooms.Content.Levels.Single(l => l.Number == _createLevel)).ToJson()),
                    _stop.Token);
                break;
            default:
                // Room buttons carry "room-{port}"; the tail after the five-character prefix is
                // parsed as the port.
                if (clicked is { } joined && joined.StartsWith("room-", StringComparison.Ordinal)
                    && int.TryParse(joined[5..], out int port))
                    JoinListed(port);
                break;
        }
    }

    private void RefreshDirectory()
    {
        if (DirectoryBusy) return;
        // TryParse stores the endpoint in _directory, so a later join uses the host that was just
        // listed.
        if (!ServerEndpoint.TryParse(_address, out _directory)) { _error = "Enter the directory host and port."; return; }
        _listingTask ??= RoomDirectoryClient.ListAsync(_directory, _stop.Token);
    }

    private void PollDirectory()
    {
        // Completed tasks are cleared before their results are read, so a new request can start. A
        // faulted or cancelled listing shows the generic message.
        if (_listingTask is { IsCompleted: true } listing)
        {
            _listingTask = null;
            // A fresh listing replaces the old one and goes back to the first page.
            if (listing.IsCompletedSuccessfully) { _listed = listing.Result.Rooms; _page = 0; _error = null; }
            else _error = "The room directory did not respond. Check its address.";
        }
        if (_createTask is { IsCompleted: true } created)
        {
            _createTask = null;
            // A created room is joined right away on the port the directory returned.
            if (created.IsCompletedSuccessfully) JoinListed(created.Result.Port);
            // The directory's own refusal (e.g. traits below the level's minimum) is shown when it gave one.
            else _error = created.Exception?.InnerException is InvalidDataException refused ? refused.Message
                : "The room could not be created. Check the directory or try again.";
        }
    }

    private void JoinListed(int port)
    {
        // A host containing ':' is put in brackets, so the separator before the port stays
        // unambiguous.
        _address = _directory.Host.Contains(':') ? $"[{_directory.Host}]:{port}" : $"{_directory.Host}:{port}";
        _browse = false;
        Connect();
    }

    private void Connect()
    {
        // On a parse failure the current connection is left as it is.
        if (!ServerEndpoint.TryParse(_address, out var server)) { _error = "Enter a host and port, such as 127.0.0.1:47877."; return; }
        // Any earlier connection is shut down before the new director replaces it. The new seat
        // starts not ready.
        _remote?.Shutdown();
        _remote = new RemoteArenaDirector(Rooms.Content, server.Host, server.Port, _name, Rooms.ClassId);
        // Remember the address for the next visit.
        Rooms.ConnectAddress = _address;
        _field = null; _error = null; _ready = false;
    }

    private void SetReady()
    {
        // Flips the flag and sends the new state; with no connection only the local flag changes.
        _ready = !_ready;
        _remote?.Connection.Send(WireOpcode.Ready, new ReadyRequest(_ready));
    }

    private void EnterText(object? sender, TextEventArgs e)
    {
        // Nothing is editable once seated, or while a directory request is in flight.
        if (_field is null || (_remote?.Connection.Accepted is not null) || DirectoryBusy) return;
        string value = _field == "address" ? _address : _name;
        // One event can carry several characters. Backspace removes the last character, other
        // control characters are dropped, and appends stop at 255 characters for an address or 24
        // for a name.
        foreach (char ch in e.Unicode)
        {
            if (ch == '\b') { if (value.Length > 0) value = value[..^1]; continue; }
            // Host names are longer than player names.
            if (!char.IsControl(ch) && value.Length < (_field == "address" ? 255 : 24)) value += ch;
        }
        if (_field == "address")
        {
            _address = value;
            // A directory listing goes with the directory it came from; do not let a stale one linger after the edit.
            _listed = Array.Empty<RoomInfo>();
        }
        else _name = value;
    }

    /// <summary>
    /// Draws a fixed-position form on the left and, from x = 730, either the directory controls or
    /// the joined room's seats. Buttons that cannot be used while seated or while a request is
    /// pending are disabled, each with a reason.
    /// </summary>
    public override void DrawGUI()
    {
        var size = BeginFrame();
        float x = 60f;
        float y = 65f;
        const float w = 600f;
        Text(_title, 36, "Co-op room", x, y, UiTheme.Text);
        y += 58f;
        Text(_text, 18, "The match starts when everyone is ready.", x, y, UiTheme.TextMuted);
        y += 42f;
        bool seated = _remote?.Connection.Accepted is not null;
        // Being seated takes precedence over a pending directory request as the reason shown.
        string? locked = seated ? "Leave the room to change host" : DirectoryBusy ? "Waiting for the directory" : null;
        const string seatedLocked = "Your seated name";
        // The trailing " |" marks the field that is taking input.
        Widgets.Button(new UiButton { Id = "address", Label = "Host: " + _address + (_field == "address" ? " |" : ""), DisabledReason = locked }, x, y, w, UiTheme.Accent);
        y += 70f;
        Widgets.Button(new UiButton { Id = "name", Label = "Name: " + _name + (_field == "name" ? " |" : ""), DisabledReason = seated ? seatedLocked : null }, x, y, w, UiTheme.Accent);
        y += 70f;
        Widgets.Button(new UiButton { Id = "warrior", Label = "Warrior", Primary = Rooms.ClassId == "Warrior", DisabledReason = seated ? "Class is locked for this match" : null }, x, y, 290f, UiTheme.Accent);
        Widgets.Button(new UiButton { Id = "assassin", Label = "Assassin", Primary = Rooms.ClassId == "Assassin", DisabledReason = seated ? "Class is locked for this match" : null }, x + 310f, y, 290f, UiTheme.Accent);
        y += 78f;
        Widgets.Button(new UiButton { Id = "browse", Label = _browse ? "Direct host" : "Browse room directory",
            DisabledReason = seated ? "Leave before browsing other rooms" : DirectoryBusy ? "Waiting for the directory" : null }, x, y, w, UiTheme.Accent);

        float rightX = 730f;
        y = 160f;
        if (_browse)
        {
            Widgets.Button(new UiButton { Id = "refresh", Label = _listingTask is null ? "Refresh rooms" : "Loading…", DisabledReason = _listingTask is null ? null : "Loading" }, rightX, y, 330f, UiTheme.Accent);
            Widgets.Button(new UiButton { Id = "page", Label = $"Page {_page + 1}" }, rightX + 350f, y, 180f, UiTheme.Accent);
            y += 80f;
            // Shows one page slice; page index 1 covers rooms 4 to 7.
            foreach (var info in _listed.Skip(_page * 4).Take(4))
            {
                // A listed room may name a level the local content lacks.
                string levelName = Rooms.Content.Levels.FirstOrDefault(l => l.Number == info.LevelNumber)?.Name ?? "Unknown level";
                Widgets.Button(new UiButton
                {
                    Id = $"room-{info.Port}",
                    Label = $"Level {info.LevelNumber} · {info.Humans}/4 players",
                    SubLabel = levelName,
                    DisabledReason = info.Started ? "Match in progress" : info.Humans >= 4 ? "Room full" : null,
                }, rightX, y, 700f, UiTheme.Accent);
                y += 70f;
            }
            if (_listed.Length == 0) Text(_text, 18, "Refresh to find rooms, or create one below.", rightX, y, UiTheme.TextMuted);

            y = 570f;
            Widgets.Button(new UiButton { Id = "level", Label = $"Level {_createLevel}", SubLabel = "Click to choose the next level" }, rightX, y, 290f, UiTheme.Accent);
            Widgets.Button(new UiButton { Id = "create", Label = _createTask is null ? "Create room" : "Starting…", Primary = true,
                SubLabel = "Uses your saved creature traits", DisabledReason = _createTask is null ? null : "Starting" },
                rightX + 310f, y, 390f, UiTheme.Accent);
        }
        else
        {
            if (_remote?.Connection.Room is { } room)
            {
                Text(_text, 18, $"Level {room.LevelNumber} · {room.Seats.Length}/4 players · Difficulty {HudText.Percent(room.DifficultyPercent)}",
                    rightX, y, UiTheme.Text);
                y += 32f;
                foreach (var seat in room.Seats)
                {
                    Text(_text, 18, $"{seat.Name} · {seat.ClassId} · {(seat.Ready ? "Ready" : "Choosing")}",
                        rightX, y, seat.Ready ? UiTheme.Accent : UiTheme.TextMuted);
                    y += 30f;
                }
            }
            else
                Text(_text, 18, _remote is null ? "Enter a direct host, or browse the room directory." : "Connecting…", rightX, y, UiTheme.TextMuted);
        }

        if (!_browse)
        {
            // One button slot serves as Connect before seating and as the ready toggle after.
            Widgets.Button(new UiButton { Id = seated ? "ready" : "connect", Label = seated ? (_ready ? "Not ready" : "Ready") : "Connect", Primary = true }, x, 500f, w, UiTheme.Accent);
        }
        // A connection failure is shown in preference to a local error.
        Text(_text, 16, _remote?.Failure ?? _error ?? "", x, 650f, UiTheme.Accent);
        Widgets.Button(new UiButton { Id = "back", Label = "Leave room", KeyCap = "Esc" }, x, size.Y - 100f, w, UiTheme.Accent);
    }

    public void Shutdown()
    {
        // Cancelling the token ends any pending directory request. _remote is null here when the
        // director has already been handed to Rooms.
        _stop.Cancel();
        if (_attached) { Engine.Window.TextEntered -= EnterText; _attached = false; }
        _remote?.Shutdown();
        _remote = null;
    }
}
