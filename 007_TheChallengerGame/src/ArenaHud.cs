/*
 * Draws the arena's overlay from the arena view. Loop announces each newly started wave, Draw
 * marks hazard and ability telegraphs on the ground in world pixels, and DrawGUI paints the top
 * and bottom bands, the hotbar and, once the match is over or has failed, the results panel.
 * DrawGUI records the results panel's rectangle and the widgets' buttons, so IsOverUi and Hits
 * answer from the last drawn frame. The band edges come from the camera's playfield viewport for
 * the current number of players, so the HUD and the playfield share one split.
 */
using SFML.Graphics;
using SFML.System;
using TalvoVia;
using TheChallenger.Match;
using static TheChallenger.Game.ScreenBase;

namespace TheChallenger.Game;

/// <summary>
/// The arena's heads-up display: the top band (phase, wave, timer, creatures), the bottom band
/// (party health and energy, the hotbar, the control hint), the result panel with its
/// <c>retry</c>/<c>levels</c> buttons, and on the ground the telegraphs of hazards and abilities.
/// </summary>
public sealed class ArenaHud : GameObject
{
    private static readonly Color WarnColor = new(255, 214, 102);
    private static readonly Color DangerColor = new(255, 84, 72);
    private readonly IArenaView _view;
    private readonly UiWidgets _widgets = new();
    private readonly TextLabel _big = new(GameAssets.BoldFont, 40);
    private readonly TextLabel _title = new(GameAssets.BoldFont, 22);
    private readonly TextLabel _body = new(GameAssets.MainFont, 15);
    private readonly CircleShape _ring = new(1f, 48);
    private TransientMessage _message;
    /// <summary>
    /// The last wave index seen by Loop; -1 matches the view's index before the first wave, so that
    /// state is not announced.
    /// </summary>
    private int _wave = -1;
    /// <summary>
    /// The results panel's rectangle in GUI units; zero width on frames without a results panel,
    /// which IsOverUi relies on.
    /// </summary>
    private FloatRect _panel;

    public ArenaHud(IArenaView view) : base("", false)
    {
        _view = view;
        // Under the units, above the floor: telegraphs mark the ground.
        Depth = 500;
    }

    /// <summary>The HUD buttons drawn last frame (<c>retry</c>, <c>levels</c>) in GUI units.</summary>
    public IEnumerable<(string Id, FloatRect Rect)> Hits => _widgets.Hits;

    /// <summary>Whether a GUI point lies on a HUD band or panel, so a click there is not an attack.</summary>
    public bool IsOverUi(Vector2f point)
    {
        var (top, bottom) = Bands();
        // Anything above the top band's edge or below the bottom band's edge counts as HUD, as
        // does the results panel from the previous DrawGUI.
        return point.Y < top || point.Y > bottom || (_panel.Width > 0 && _panel.Contains(point.X, point.Y));
    }

    public override void Loop()
    {
        // Only a change to a real wave before the end is announced; _wave is updated every step,
        // so each wave is announced once.
        if (_view.WaveIndex != _wave && _view.WaveIndex >= 0 && !_view.IsFinished)
            _message.Set($"Wave {_view.WaveIndex + 1} of {_view.WaveCount}");
        _wave = _view.WaveIndex;
    }

    /// <summary>Telegraphs on the ground: the warn ring fills toward the landing, then the danger ring fades out.</summary>
    public override void Draw()
    {
        if (_view.Snapshot is not { } snapshot) return;
        foreach (var telegraph in _view.Telegraphs)
        {
            var tick = snapshot.Tick;
            // Expired telegraphs draw nothing; the tick comes from the latest snapshot.
            if (tick > telegraph.EndsAtTick) continue;
            var radius = WorldView.ToPixels(telegraph.RadiusMeters);
            if (tick < telegraph.LandsAtTick)
            {
                // Warn progress runs from 0 at the warning to 1 at landing: warned at 100, landing
                // at 130, tick 115 gives 15 / 30 = 0.5, so the danger ring is half grown.
                // Math.Max(1, …) keeps a zero-length warning from dividing by zero.
                var progress = Math.Clamp((tick - telegraph.WarnedAtTick) / (float)Math.Max(1, telegraph.LandsAtTick - telegraph.WarnedAtTick), 0f, 1f);
                // The warn ring stays at the source point while the danger ring grows at the
                // destination.
                Ring(WorldView.ToScreen(telegraph.X, telegraph.Z), radius, ArenaPalette.WithAlpha(WarnColor, 40), WarnColor);
                Ring(WorldView.ToScreen(telegraph.ToX, telegraph.ToZ), radius * progress, ArenaPalette.WithAlpha(DangerColor, 70), Color.Transparent);
            }
            else
            {
                // After landing the fill fades linearly: landing 130, end 160, tick 145 gives fade
                // 0.5 and fill alpha 75.
                var fade = 1f - Math.Clamp((tick - telegraph.LandsAtTick) / (float)Math.Max(1, telegraph.EndsAtTick - telegraph.LandsAtTick), 0f, 1f);
                Ring(WorldView.ToScreen(telegraph.ToX, telegraph.ToZ), radius, ArenaPalette.WithAlpha(DangerColor, (byte)(150 * fade)), DangerColor);
            }
        }
    }

    private void Ring(Vector2f center, float radius, Color fill, Color outline)
    {
        _ring.Radius = radius;
        // The origin at the radius centres the circle on its position rather than its top-left
        // corner.
        _ring.Origin = new Vector2f(radius, radius);
        _ring.Position = center;
        _ring.FillColor = fill;
        _ring.OutlineColor = outline;
        // A transparent outline gets no thickness, so the growing danger ring is fill only.
        _ring.OutlineThickness = outline.A == 0 ? 0f : 2f;
        Engine.Target.Draw(_ring);
    }

    public override void DrawGUI()
    {
        // Starting the widget frame first lets this frame's buttons replace the last frame's in
        // Hits.
        _widgets.BeginFrame(Engine.MouseUiPosition, Engine.UiScale);
        // Cleared every frame, so the panel only blocks clicks while DrawResults keeps drawing it.
        _panel = default;
        var size = Engine.UiSize;
        var (top, bottom) = Bands();
        var accent = _view.Palette.Accent;
        _widgets.Panel(0f, 0f, size.X, top, UiTheme.Surface);
        _widgets.Panel(0f, top - 3f, size.X, 3f, accent);
        _widgets.Panel(0f, bottom, size.X, size.Y - bottom, UiTheme.Surface);
        DrawTopBand(size, accent);
        DrawBottomBand(size, bottom, accent);
        if (_message.Value is { } message && !_view.IsFinished)
            Centered(_title, 22, message, size.X * 0.5f, top + 24f, UiTheme.Text);
        // A failure shows the results panel even when the match never reached its end.
        if (_view.Failure is not null || _view.IsFinished)
            DrawResults(size, accent);
    }

    private void DrawTopBand(Vector2f size, Color accent)
    {
        const float pad = 24f;
        _widgets.Caption(pad, 18f, $"LEVEL {_view.Level.Number}", accent);
        Text(_title, 22, _view.Level.Name, pad, 36f, UiTheme.Text);
        // The shown wave is capped at the wave count, and a negative index reads as the pre-match
        // state.
        var wave = _view.WaveIndex < 0 ? "Get ready" : $"Wave {Math.Min(_view.WaveIndex + 1, _view.WaveCount)} / {_view.WaveCount}";
        Centered(_big, 40, wave, size.X * 0.5f, 14f, UiTheme.Text);
        var phase = _view.Phase switch
        {
            ArenaPhase.Seating => "Seating",
            ArenaPhase.Countdown => "Starting in " + HudText.Clock(_view.PhaseRemainingTicks),
            ArenaPhase.Fighting => "Wave ends in " + HudText.Clock(_view.PhaseRemainingTicks),
            ArenaPhase.Overtime => "Overtime: clear the arena",
            _ => "Finished",
        };
        Centered(_body, 15, phase, size.X * 0.5f, 66f, _view.Phase == ArenaPhase.Overtime ? UiTheme.Attention : UiTheme.TextMuted);
        var right = size.X - pad;
        var creatures = $"Creatures {_view.CreaturesAlive}" + (_view.PendingSpawns > 0 ? $"  (+{_view.PendingSpawns} coming)" : "");
        // Right-aligned text is placed by measuring it and subtracting its width from the right
        // margin.
        Text(_body, 15, creatures, right - Measure(_body, 15, creatures), 24f, UiTheme.Text);
        var elapsed = "Run " + HudText.Clock(_view.RunElapsedTicks);
        Text(_body, 15, elapsed, right - Measure(_body, 15, elapsed), 48f, UiTheme.TextMuted);
    }

    private void DrawBottomBand(Vector2f size, float bottom, Color accent)
    {
        const float pad = 24f;
        var y = bottom + 14f;
        // One 44-unit row per player; with no snapshot there are no rows.
        foreach (var player in _view.Snapshot?.Players ?? [])
        {
            var own = player.PlayerId == _view.SeatId;
            Text(_body, 15, own ? "You" : $"Seat {player.PlayerId}", pad, y, own ? accent : UiTheme.Text);
            Bar(pad + 70f, y + 3f, 260f, 12f, player.Health, player.MaxHealth, player.IsAlive ? UiTheme.Success : UiTheme.Invalid);
            Bar(pad + 340f, y + 3f, 120f, 12f, player.Energy, player.MaxEnergy, new Color(96, 186, 255));
            if (!player.IsAlive) _widgets.Caption(pad + 470f, y + 2f, "down", UiTheme.Invalid);
            y += 44f;
        }

        // The hotbar: one key per slot; a slot whose skill is still playing out is shaded.
        var tick = _view.Snapshot?.Tick ?? 0;
        // The slot row is right-aligned: it spans slots × 150 plus 8 between each pair, ending at
        // the right margin.
        float slotWidth = 150f, x = size.X - pad - slotWidth * ControlLegend.HotbarSlots - 8f * (ControlLegend.HotbarSlots - 1);
        for (var slot = 0; slot < ControlLegend.HotbarSlots; slot++, x += slotWidth + 8f)
        {
            var entry = _view.Hotbar.FirstOrDefault(h => h.Slot == slot);
            // A slot is busy while one of this seat's skill visuals has not passed its end tick
            // and its style name matches the slot's name, ignoring case; a slot without a name is
            // never busy.
            var busy = entry.Name is { } name && _view.SkillVisuals.Any(v => v.CasterId == _view.SeatId && tick <= v.EndTick
                && string.Equals(SkillVisualStyle.For(v.SkillId).Name, name, StringComparison.OrdinalIgnoreCase));
            _widgets.Panel(x, bottom + 14f, slotWidth, 52f, busy ? UiTheme.ButtonDisabled : UiTheme.SurfaceRaised, busy ? UiTheme.Outline : accent);
            _widgets.Caption(x + 8f, bottom + 18f, $"{slot + 1}", busy ? UiTheme.TextDisabled : accent);
            _widgets.Caption(x + 8f, bottom + 40f, entry.Name ?? "—", entry.Name is null || busy ? UiTheme.TextDisabled : UiTheme.Text);
        }
        _widgets.Caption(pad, size.Y - 24f, ControlLegend.ArenaHint, UiTheme.TextDisabled);
    }

    private void DrawResults(Vector2f size, Color accent)
    {
        var rows = _view.Results;
        // The panel grows 30 units per result row: two rows give 270 units.
        float width = 620f, height = 210f + 30f * rows.Count;
        _panel = new FloatRect((size.X - width) * 0.5f, (size.Y - height) * 0.5f, width, height);
        _widgets.Panel(_panel.Left, _panel.Top, width, height, UiTheme.Surface, accent, 2f);
        // A failure overrides any outcome for the headline.
        var (headline, colour) = _view.Failure is not null ? ("Match stopped", UiTheme.Invalid)
            : _view.Outcome switch
            {
                ArenaOutcome.Victory => ("Victory", UiTheme.Success),
                ArenaOutcome.Defeat => ("Defeat", UiTheme.Invalid),
                _ => ("Match over", UiTheme.Attention),
            };
        var center = size.X * 0.5f;
        var y = _panel.Top + 24f;
        Centered(_big, 40, headline, center, y, colour);
        y += 62f;
        if (_view.Failure is { } failure)
        {
            Centered(_body, 15, failure, center, y, UiTheme.TextMuted);
        }
        else
        {
            // Math.Max keeps the pre-match index -1 from showing as a negative wave count.
            Centered(_body, 15, $"Time {HudText.Clock(_view.RunElapsedTicks)}   ·   waves {Math.Max(0, _view.WaveIndex + 1)} / {_view.WaveCount}", center, y, UiTheme.TextMuted);
        }
        y += 32f;
        foreach (var result in rows)
        {
            var line = $"{result.Seat.DisplayName} ({result.Seat.ClassId})   damage {result.DamageDealt:0}   deaths {result.Deaths}   {(result.Alive ? "standing" : "down")}";
            Centered(_body, 15, line, center, y, result.Seat.Id == _view.SeatId ? UiTheme.Text : UiTheme.TextMuted);
            y += 30f;
        }
        // Buttons sit 72 units above the panel's bottom edge, below the last result row.
        var buttonY = _panel.Top + height - 72f;
        // On failure only a centred Back button is offered, reusing the "levels" id so input
        // handles it like the Levels button.
        if (_view.Failure is null)
        {
            _widgets.Button(new UiButton { Id = "retry", Label = "Retry", KeyCap = ControlLegend.Retry.Chord, Primary = true }, _panel.Left + 24f, buttonY, 275f, accent);
            // The right edge is 24 units inside the panel: 275 wide plus 24 margin gives 299.
            _widgets.Button(new UiButton { Id = "levels", Label = "Levels", KeyCap = "Esc" }, _panel.Left + width - 299f, buttonY, 275f, accent);
        }
        else
        {
            _widgets.Button(new UiButton { Id = "levels", Label = "Back", KeyCap = "Esc", Primary = true }, center - 137f, buttonY, 275f, accent);
        }
    }

    private (float Top, float Bottom) Bands()
    {
        var height = Engine.UiSize.Y;
        // The viewport is in fractions of the height; the player count is clamped to 1..4, and is
        // 1 without a snapshot.
        var viewport = CameraGeometry.PlayfieldViewport(height, Math.Clamp(_view.Snapshot?.Players.Count ?? 1, 1, 4));
        return (viewport.Top * height, (viewport.Top + viewport.Height) * height);
    }

    private void Bar(float x, float y, float w, float h, float value, float max, Color fill)
    {
        _widgets.Panel(x, y, w, h, UiTheme.SurfaceRaised, UiTheme.Outline);
        // A zero or negative maximum draws an empty bar, and overfull values stop at the full
        // width.
        var fraction = max > 0f ? Math.Clamp(value / max, 0f, 1f) : 0f;
        if (fraction > 0f) _widgets.Panel(x, y, w * fraction, h, fill);
    }

    /// <summary>
    /// Centres text on centerX by shifting it left by half its measured width.
    /// </summary>
    private void Centered(TextLabel label, uint size, string text, float centerX, float y, Color color) =>
        Text(label, size, text, centerX - Measure(label, size, text) * 0.5f, y, color);
}
