/*
 * Turns keyboard and mouse state into arena commands once per frame, using the view for cursor,
 * seat and snapshot, the rooms for navigation and the verbs for gameplay input. Loop first
 * refreshes the view's cursor. It then handles leaving, then the end-of-match screen, and returns
 * early in each case. Only with a valid seat does it build a movement axis, flags and an attack
 * bearing. Skill casts go out immediately, while movement input is sent only when it changes away
 * from, or back to, idle.
 */
using TalvoVia;
using TheChallenger.Match;
using LufulusOnline.Simulation.World;
using SFML.Graphics;
using SFML.System;
using SFML.Window;

namespace TheChallenger.Game;

public sealed class ArenaInputReader : GameObject
{
    private readonly IArenaView _view;
    private readonly IArenaVerbs _verbs;
    private readonly ChallengerRooms _rooms;
    private readonly ArenaHud _hud;
    /// <summary>
    /// Starts true so nothing is sent until the player first moves or acts.
    /// </summary>
    private bool _wasIdle = true;

    public ArenaInputReader(IArenaView view, IArenaVerbs verbs, ChallengerRooms rooms, ArenaHud hud)
        : base(string.Empty, false)
    {
        _view = view;
        _verbs = verbs;
        _rooms = rooms;
        _hud = hud;
        Depth = -900;
    }

    public override void Loop()
    {
        // Refreshed before any early return, so the view's cursor stays current on end screens and
        // before a seat exists.
        _view.Cursor = WorldView.ToWorld(Engine.MouseWorldPosition);

        // Checked ahead of the end-state branch, so leaving works in every state.
        if (ControlLegend.Leave.Keys.Any(Engine.IsKeyPressed))
        {
            _rooms.Go("levels");
            return;
        }

        if (_view.IsFinished || _view.Failure is not null)
        {
            // Keyboard retry is refused while a failure is set, which leaves only level selection
            // by key.
            if (ControlLegend.Retry.Keys.Any(Engine.IsKeyPressed) && _view.Failure is null)
            {
                _rooms.Retry();
                return;
            }
            if (ControlLegend.Levels.Keys.Any(Engine.IsKeyPressed))
            {
                _rooms.Go("levels");
                return;
            }
            string? clicked = ClickedHudButton();
            if (clicked is not null)
            {
                if (clicked == "retry")
                {
                    _rooms.Retry();
                }
                else if (clicked == "levels")
                {
                    _rooms.Go("levels");
                }
            }
            // Returning here keeps movement, attack and cast input from going out while the match
            // is over.
            return;
        }

        // A negative seat means no local player, so no input is sent.
        if (_view.SeatId < 0)
        {
            return;
        }

        IReadOnlyList<Keyboard.Key> move = ControlLegend.Move.Keys;
        // Move keys work by position: 3 and 1 give x (+ and −), 2 and 0 give z. Holding move[3]
        // and move[2] gives (1, 1), which is not normalised; holding move[1] and move[3] cancels x
        // to 0.
        float x = (Engine.IsKeyDown(move[3]) ? 1f : 0f) - (Engine.IsKeyDown(move[1]) ? 1f : 0f);
        float z = (Engine.IsKeyDown(move[2]) ? 1f : 0f) - (Engine.IsKeyDown(move[0]) ? 1f : 0f);

        ArenaInputFlags flags = ArenaInputFlags.None;
        // Run uses held state, while jump and attack use the press edge.
        if (ControlLegend.Run.Keys.Any(Engine.IsKeyDown))
        {
            flags |= ArenaInputFlags.Run;
        }
        if (ControlLegend.Jump.Keys.Any(Engine.IsKeyPressed))
        {
            flags |= ArenaInputFlags.Jump;
        }

        // Basic attack fires along the mouse bearing from the local snapshot player.
        float attackX = 0f;
        float attackZ = 0f;
        // A left click over the HUD is not an attack. If no bearing can be found, the flag stays
        // off and the bearing stays (0, 0).
        if (Engine.IsMouseButtonPressed(Mouse.Button.Left)
            && !_hud.IsOverUi(Engine.MouseUiPosition)
            && TryDirectionToCursor(out attackX, out attackZ))
        {
            flags |= ArenaInputFlags.Attack;
        }

        IReadOnlyList<Keyboard.Key> cast = ControlLegend.Cast.Keys;
        // The key index is the skill slot. Every cast key pressed this frame casts at the cursor,
        // outside the SendInput packet.
        for (int slot = 0; slot < cast.Count; slot++)
        {
            if (Engine.IsKeyPressed(cast[slot]))
            {
                _verbs.CastSkill(slot, _view.Cursor.X, _view.Cursor.Z);
            }
        }

        // Edge-coalesce the idle signal: one neutral packet on release, no spam while still.
        bool idle = x == 0f && z == 0f && flags == ArenaInputFlags.None;
        if (idle && _wasIdle)
        {
            return;
        }
        // Example: moving sends and sets this false. On release, idle is true and this is false,
        // so one neutral packet goes out and this becomes true. The next idle frames return early.
        _wasIdle = idle;
        _verbs.SendInput(x, z, flags, attackX, attackZ);
    }

    /// <summary>
    /// Finds the snapshot player whose id equals the seat and returns the unit vector toward the
    /// cursor. A player at (0,0) with the cursor at (3,4) gives length 5 and (0.6, 0.8). The result
    /// is false with no snapshot, no matching player, or the cursor within 0.001.
    /// </summary>
    private bool TryDirectionToCursor(out float x, out float z)
    {
        x = 0f;
        z = 0f;
        LufulusOnline.Simulation.Snapshot.WorldStateSnapshot? snapshot = _view.Snapshot;
        if (snapshot is null)
        {
            return false;
        }
        foreach (LufulusOnline.Simulation.Snapshot.PlayerSnapshot player in snapshot.Players)
        {
            if (player.PlayerId != _view.SeatId)
            {
                continue;
            }
            float dx = _view.Cursor.X - player.X;
            float dz = _view.Cursor.Z - player.Y;
            float length = MathF.Sqrt(dx * dx + dz * dz);
            if (length <= 0.001f)
            {
                return false;
            }
            x = dx / length;
            z = dz / length;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the first HUD hit rectangle holding the UI mouse position on a left press, so the
    /// order of Hits settles overlaps.
    /// </summary>
    private string? ClickedHudButton()
    {
        if (!Engine.IsMouseButtonPressed(Mouse.Button.Left))
        {
            return null;
        }
        Vector2f position = Engine.MouseUiPosition;
        foreach ((string name, FloatRect rect) in _hud.Hits)
        {
            if (rect.Contains(position.X, position.Y))
            {
                return name;
            }
        }
        return null;
    }

    /// <summary>
    /// Intentionally empty; all the work is in Loop.
    /// </summary>
    public override void Draw()
    {
    }
}
