/*
 * Keeps the engine camera on the seated player's interpolated position, clamped to the arena,
 * while an RtsCameraController handles only wheel zoom. Each Loop rebuilds the controller when the
 * arena, UI size or player count changes, or when a recenter key is pressed. It then updates the
 * controller and reapplies the last known player centre.
 */
using TalvoVia;
using TheChallenger.Match;
using SFML.System;

namespace TheChallenger.Game;

/// <summary>Arena-bounded RTS camera using the engine's real mouse/keyboard camera.</summary>
public sealed class CameraRig : GameObject
{
    private readonly IArenaView _view;
    private RtsCameraController? _controller;
    private ArenaGeometry _builtFor;
    private Vector2f _builtUiSize;
    /// <summary>
    /// Last centre while the player was alive; it is kept after death so the camera stays put.
    /// </summary>
    private Vector2f? _lastCenter;
    private int _builtPlayers;

    public CameraRig(IArenaView view) : base("", false)
    {
        _view = view;
    }

    public override void Loop()
    {
        // A missing snapshot counts as one player, matching the range the viewport layout accepts.
        int players = Math.Clamp(_view.Snapshot?.Players.Count ?? 1, 1, 4);
        if (_controller is null || !_builtFor.Equals(_view.Arena) || !_builtUiSize.Equals(Engine.UiSize)
            || _builtPlayers != players || ControlLegend.Recenter.Keys.Any(Engine.IsKeyPressed))
        {
            // Zoom survives rebuilds on the same arena but resets to the initial width on the
            // first build or for a new arena.
            bool preserveZoom = _controller is not null && _builtFor.Equals(_view.Arena);
            _builtFor = _view.Arena;
            _builtUiSize = Engine.UiSize;
            _builtPlayers = players;
            _controller = Build(preserveZoom);
        }
        _controller.Update(Engine.DeltaSeconds);

        if (TryPlayerCenter(out var center))
            _lastCenter = center;
        // Set after the controller update so the follow overrides its movement, then clamped to
        // the arena.
        if (_lastCenter is { } last)
        {
            Engine.Camera.Position = last;
            Engine.Camera.ClampToBounds(WorldView.ArenaRect(_view.Arena));
        }
    }

    private RtsCameraController Build(bool preserveZoom)
    {
        var bounds = WorldView.ArenaRect(_view.Arena);
        var viewport = CameraGeometry.PlayfieldViewport(Engine.UiSize.Y, _builtPlayers);
        Engine.Camera.Viewport = viewport;
        // Visible height over width; e.g. a 1000x800 UI with viewport height 0.57 gives 0.456.
        float aspect = Engine.UiSize.Y * viewport.Height / Math.Max(1, Engine.UiSize.X);
        float currentWidthMetres = preserveZoom ? CameraGeometry.ClampWidth(Engine.Camera.Size.X / WorldView.PixelsPerMetre) : CameraGeometry.InitialWidthMetres;
        Engine.Camera.Size = CameraGeometry.ViewSize(currentWidthMetres, aspect);
        if (_lastCenter is { } last) Engine.Camera.Position = last;
        // All panning is off, because Loop positions the camera itself.
        return new RtsCameraController(Engine.Camera)
        {
            Bounds = bounds,
            MinViewSize = CameraGeometry.ViewSize(CameraGeometry.MinWidthMetres, aspect),
            MaxViewSize = CameraGeometry.ViewSize(CameraGeometry.MaxWidthMetres, aspect),
            ZoomFactorPerNotch = .88f,
            SmoothWheelZoom = true,
            ZoomResponse = 14f,
            PointerFilter = _ => true,
            EnableKeyboardScroll = false,
            EnableEdgeScroll = false,
            EnableDragPan = false,
        };
    }

    private bool TryPlayerCenter(out Vector2f center)
    {
        center = default;
        if (_view.SeatId < 0 || _view.Snapshot is not { } snapshot) return false;
        foreach (var player in snapshot.Players)
            if (player.PlayerId == _view.SeatId && player.IsAlive)
            {
                // Interpolates between snapshots at the current time, then maps the world X/Z
                // plane to the screen.
                float alpha = _view.Timeline.Alpha(Engine.ElapsedSeconds);
                var position = _view.Timeline.PlayerPosition(player.PlayerId, player.X, player.Y, alpha);
                center = WorldView.ToScreen(position.X, position.Z);
                return true;
            }
        return false;
    }

    public override void Draw()
    {
    }
}
