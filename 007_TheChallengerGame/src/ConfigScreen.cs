/*
 * Lets the player set a percentage for each creature type and trait of the selected level, shows
 * the resulting difficulty against the level's minimum, and starts the level or returns to the
 * level list. The constructor caches the level, its roster, the traits and the per-type horde
 * shares, and restores any config remembered for this level. Each frame, Loop handles Escape and
 * Enter, then keyboard focus and stepping, then mouse dragging, then button clicks. DrawGUI lays
 * out one trait bar per type and trait with the id "type|traitKey", and HandleDrag splits that id
 * to know which value to change. All edits replace the immutable _config, and Check re-runs the
 * validator on it each time it is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalvoVia;
using SFML.Graphics;
using SFML.System;
using SFML.Window;
using TheChallenger.Contracts;

namespace TheChallenger.Game
{
    /// <summary>
    /// The difficulty screen: one direct trait bar per creature type and trait, a readout
    /// of the difficulty against the level's minimum, the class choice, and a Start button
    /// that is lit only for an acceptable config.
    ///
    /// Every mouse bar can be dragged, and presets sit beside the bars as a shortcut that
    /// edits the same config. Keyboard: Up/Down picks a creature type, Tab (+Shift to go
    /// back) picks its trait, Left/Right adjusts it.
    /// </summary>
    public sealed class ConfigScreen : ScreenBase
    {
        /// <summary>
        /// Width kept left of the bars for the type name, its share and its role line, so the first
        /// bar starts at pad + 280.
        /// </summary>
        private const float LabelColumn = 280f;
        /// <summary>
        /// Subtracted once per gap between columns, that is trait count minus one times, before the
        /// row width is split into bars.
        /// </summary>
        private const float ColumnGap = 18f;

        private readonly LevelDefinition _level;
        private readonly IReadOnlyList<string> _types;
        private readonly IReadOnlyList<TraitDefinition> _traits;
        /// <summary>
        /// Fraction of the horde per type, looked up by TypeKey when a row is drawn.
        /// </summary>
        private readonly IReadOnlyList<TypeShare> _shares;
        private readonly ArenaPalette _palette;
        /// <summary>
        /// Replaced as a whole by WithPercent and by the reset and minimum buttons, never edited in
        /// place.
        /// </summary>
        private ArenaConfig _config;
        /// <summary>
        /// Indexes _types and _traits; keyboard and drag both move it, and DrawGUI uses it to
        /// highlight the focused row, column header and bar.
        /// </summary>
        private int _focusRow;
        private int _focusColumn;
        /// <summary>
        /// Id of the bar grabbed with the left button, in the form "type|traitKey"; null while no
        /// drag is under way.
        /// </summary>
        private string? _dragging;

        private readonly TextLabel _eyebrow = new(GameAssets.BoldFont, 13);
        private readonly TextLabel _title = new(GameAssets.BoldFont, 28);
        private readonly TextLabel _big = new(GameAssets.BoldFont, 30);
        private readonly TextLabel _body = new(GameAssets.MainFont, 14);
        private readonly TextLabel _rowName = new(GameAssets.BoldFont, 17);
        private readonly TextLabel _small = new(GameAssets.MainFont, 12);

        public ConfigScreen(ChallengerRooms rooms) : base(rooms)
        {
            _level = rooms.SelectedLevel;
            _types = _level.RosterTypesInOrder(rooms.Content.CreatureTypes);
            _traits = rooms.Content.Traits.Traits;
            _shares = DifficultyCalculator.Shares(
                _level,
                rooms.Content.CreatureTypes,
                rooms.Content.Rules);
            _palette = ArenaPalette.From(_level.Palette);
            // Restores the config saved by RememberConfig, so edits made before Escape are still
            // there on return.
            _config = rooms.ConfigFor(_level);
        }

        /// <summary>
        /// Computed anew on every read, so Loop may validate twice in one frame; DrawGUI reads it
        /// once into a local.
        /// </summary>
        private ArenaConfigCheck Check =>
            ArenaConfigValidator.Check(_config, _level, Rooms.Content);

        public override void Loop()
        {
            if (Engine.IsKeyPressed(Keyboard.Key.Escape))
            {
                // Saved before leaving so ConfigFor can give it back the next time this screen
                // opens.
                Rooms.RememberConfig(_config);
                Rooms.Go("levels");
                return;
            }
            // When the config is not acceptable, Enter falls through to the normal input handling.
            if (Engine.IsKeyPressed(Keyboard.Key.Return) && Check.IsAcceptable)
            {
                Rooms.StartLevel(_config);
                return;
            }

            // Keyboard runs before drag, so if both change a bar in the same frame, the drag value
            // is written last and wins.
            HandleKeyboard();
            HandleDrag();

            switch (ClickedButton())
            {
                // The guard makes a click on Start with an unacceptable config match no case, so
                // nothing happens.
                case "start" when Check.IsAcceptable:
                    Rooms.StartLevel(_config);
                    return;
                case "reset":
                    // A fresh config for the level, stamped with the current caps version of the
                    // trait content.
                    _config = ArenaConfig.ForLevel(_level.Id) with
                    {
                        CapsVersion = Rooms.Content.Traits.CapsVersion
                    };
                    return;
                case "minimum":
                    // An even spend up to the level's minimum.
                    _config = ArenaConfigPresets.Minimum(_level, Rooms.Content);
                    return;
                // Strips the six-character prefix, for example "class-Warrior" becomes "Warrior".
                case string id when id.StartsWith("class-", StringComparison.Ordinal):
                    Rooms.SelectClass(id[6..]);
                    return;
            }
        }

        private void HandleKeyboard()
        {
            // Without this guard, the indexing below and the modulo by _traits.Count would fail on
            // an empty roster or trait list.
            if (_types.Count == 0 || _traits.Count == 0)
            {
                return;
            }
            if (Engine.IsKeyPressed(Keyboard.Key.Down))
            {
                // Row focus clamps at both ends and does not wrap, unlike the trait column below.
                _focusRow = Math.Min(_types.Count - 1, _focusRow + 1);
            }
            if (Engine.IsKeyPressed(Keyboard.Key.Up))
            {
                _focusRow = Math.Max(0, _focusRow - 1);
            }
            if (Engine.IsKeyPressed(Keyboard.Key.Tab))
            {
                var back = Engine.IsKeyDown(Keyboard.Key.LShift) || Engine.IsKeyDown(Keyboard.Key.RShift);
                // Adding Count-1 steps back by one and wraps. With 3 traits, Shift+Tab from column
                // 0 gives (0+2)%3 = 2, and Tab from column 2 gives 0.
                _focusColumn = (_focusColumn + (back ? _traits.Count - 1 : 1)) % _traits.Count;
            }
            // +1 for Right, -1 for Left; pressing both in the same frame cancels to 0.
            var direction = (Engine.IsKeyPressed(Keyboard.Key.Right) ? 1 : 0)
                          - (Engine.IsKeyPressed(Keyboard.Key.Left) ? 1 : 0);
            if (direction != 0)
            {
                var typeKey = _types[_focusRow];
                var trait = _traits[_focusColumn];
                // Moves the focused value one step in the given direction, limited by the trait's
                // step size and maximum.
                var percent = TraitBarMath.Step(
                    _config.Percent(typeKey, trait.Key), direction, trait.StepPercent, trait.MaxPercent);
                _config = _config.WithPercent(typeKey, trait.Key, percent);
            }
        }

        private void HandleDrag()
        {
            var mouse = Engine.MouseUiPosition;
            // A new press grabs the first bar whose hit area contains the mouse; a press that hits
            // no bar leaves _dragging unchanged.
            if (Engine.IsMouseButtonPressed(Mouse.Button.Left))
            {
                foreach (var bar in Widgets.TraitBars)
                {
                    if (bar.Hit.Contains(mouse.X, mouse.Y))
                    {
                        _dragging = bar.Id;
                        break;
                    }
                }
            }
            // Reads the live button state, so releasing the button anywhere ends the drag.
            if (_dragging is null || !Mouse.IsButtonPressed(Mouse.Button.Left))
            {
                _dragging = null;
                return;
            }

            foreach (var bar in Widgets.TraitBars)
            {
                var id = bar.Id;
                if (id != _dragging)
                {
                    continue;
                }
                // Splits at the first '|', for example "goblin|speed" gives type "goblin" and
                // trait "speed".
                var separator = id.IndexOf('|', StringComparison.Ordinal);
                var creatureType = id[..separator];
                var traitKey = id[(separator + 1)..];
                var trait = Rooms.Content.Traits.Find(traitKey);
                // An id naming an unknown trait ends the drag step without changing anything.
                if (trait is null)
                {
                    return;
                }
                // Focus follows the dragged bar; Math.Max turns a not-found -1 into 0.
                _focusRow = Math.Max(0, IndexOf(_types, creatureType));
                _focusColumn = Math.Max(0, _traits.ToList().FindIndex(t => t.Key == traitKey));
                // Maps the mouse X inside the bar's track to a percentage, using the trait's step
                // size and maximum.
                var percent = TraitBarMath.ValueAt(
                    mouse.X, bar.Track.Left, bar.Track.Width, trait.StepPercent, trait.MaxPercent);
                _config = _config.WithPercent(creatureType, traitKey, percent);
                return;
            }
        }

        public override void DrawGUI()
        {
            var size = BeginFrame();
            const float pad = 24f;
            var accent = _palette.Accent;
            // Validated once here, so the readout and the bottom bar show the same result within a
            // frame.
            var check = Check;
            Widgets.Panel(0, 0, size.X, 6, accent);

            Text(_eyebrow, 13, $"LEVEL {_level.Number}", pad, pad, accent);
            Text(_title, 28, _level.Name, pad, pad + 18f, UiTheme.Text);
            Text(_body, 14, _level.Summary, pad, pad + 56f, UiTheme.TextMuted);
            Text(_body, 14, "[Esc] levels", size.X - pad - Measure(_body, 14, "[Esc] levels"),
                pad + 6f, UiTheme.TextMuted);

            // ---- The readout: the difficulty against the level's minimum ------------
            var readoutTop = 118f;
            var ready = check.MeetsMinimum;
            var verdict = ready ? UiTheme.Success : UiTheme.Attention;
            Text(_small, 12, "DIFFICULTY", pad, readoutTop, UiTheme.TextMuted);
            var number = HudText.Percent(check.DifficultyPercent);
            Text(_big, 30, number, pad, readoutTop + 14f, verdict);
            var afterNumber = pad + Measure(_big, 30, number) + 16f;
            // Used only in the not-ready text, where it is positive.
            var shortfall = check.MinimumPercent - check.DifficultyPercent;
            var verdictText = ready
                ? $"Minimum {check.MinimumPercent} % met"
                : $"{HudText.Percent(shortfall)} more needed to reach this level's minimum of " +
                  $"{check.MinimumPercent} %";
            Text(_body, 14, verdictText, afterNumber, readoutTop + 26f, verdict);
            Widgets.Meter(pad, readoutTop + 56f, size.X - pad * 2, 14f,
                check.DifficultyPercent, check.MinimumPercent, ready);

            // ---- The spend area: one row per type, one direct bar per trait ----------
            var headerY = readoutTop + 112f;
            var footerY = size.Y - 108f;
            var barsLeft = pad + LabelColumn;
            // Splits the remaining width among the columns. At width 1280 with 3 traits: barsLeft
            // is 304, (1280-304-24-36)/3 ≈ 305. Math.Max keeps the divisor at least 1 when there
            // are no traits.
            var barWidth = (size.X - barsLeft - pad - ColumnGap * (_traits.Count - 1))
                         / Math.Max(1, _traits.Count);
            for (var column = 0; column < _traits.Count; column++)
            {
                var trait = _traits[column];
                var columnLeft = barsLeft + column * (barWidth + ColumnGap);
                Text(_eyebrow, 13, trait.Label.ToUpperInvariant(), columnLeft, headerY,
                    column == _focusColumn ? accent : UiTheme.TextMuted);
                // A trait capped below 100 % shows its cap.
                if (trait.MaxPercent < 100)
                {
                    Text(_small, 12, $"max {trait.MaxPercent} %",
                        columnLeft + Measure(_eyebrow, 13, trait.Label.ToUpperInvariant()) + 8f,
                        headerY + 1f, UiTheme.Attention);
                }
            }

            var rowsTop = headerY + 28f;
            // With height 720 and 5 types: footerY 612, rowsTop 258, (612-20-258)/5 = 66.8, which
            // is inside the 48..68 range and kept as is.
            var rowHeight = Math.Clamp(
                (footerY - 20f - rowsTop) / Math.Max(1, _types.Count), 48f, 68f);
            for (var row = 0; row < _types.Count; row++)
            {
                var typeKey = _types[row];
                var type = Rooms.Content.CreatureTypes.Find(typeKey);
                var rowTop = rowsTop + row * rowHeight;
                // The focused row gets an accent tint; other odd rows get a faint stripe.
                if (row == _focusRow)
                {
                    Widgets.Panel(pad - 8f, rowTop - 4f, size.X - pad * 2 + 16f,
                        rowHeight - 4f, ArenaPalette.WithAlpha(accent, 22));
                }
                else if (row % 2 == 1)
                {
                    Widgets.Panel(pad - 8f, rowTop - 4f, size.X - pad * 2 + 16f,
                        rowHeight - 4f, new Color(255, 255, 255, 6));
                }

                Text(_rowName, 17, type?.Label ?? typeKey, pad, rowTop, UiTheme.Text);
                // Converts the fraction to a percentage, which is then printed with no decimals.
                var share = _shares.FirstOrDefault(s => s.TypeKey == typeKey).Share * 100f;
                var shareText = $"{share:0} % of the horde";
                Text(_small, 12, shareText,
                    pad + Measure(_rowName, 17, type?.Label ?? typeKey) + 10f, rowTop + 4f, accent);
                // The role line is drawn only if the type is known and the row is at least 50 px
                // tall, cut to 256 px.
                if (type is not null && rowHeight >= 50f)
                {
                    UiText.Crisp(_small, 12, Engine.UiScale);
                    var role = UiText.Ellipsize(_small, type.Role, 256f);
                    Text(_small, 12, role, pad, rowTop + 24f, UiTheme.TextMuted);
                }

                for (var column = 0; column < _traits.Count; column++)
                {
                    var trait = _traits[column];
                    var columnLeft = barsLeft + column * (barWidth + ColumnGap);
                    // This id is the one HandleDrag parses; the y offset centres a 36 px bar in
                    // the row.
                    Widgets.TraitBar(
                        typeKey + "|" + trait.Key,
                        columnLeft,
                        rowTop + (rowHeight - 4f - 36f) * 0.5f - 2f,
                        barWidth,
                        _config.Percent(typeKey, trait.Key),
                        trait.MaxPercent,
                        trait.StepPercent,
                        accent,
                        row == _focusRow && column == _focusColumn);
                }
            }

            DrawBottomBar(size, footerY, accent, check);
        }

        private void DrawBottomBar(Vector2f size, float top, Color accent, ArenaConfigCheck check)
        {
            const float pad = 24f;
            Widgets.Panel(0, top - 12f, size.X, size.Y - top + 12f, UiTheme.Surface);

            Text(_small, 12, "YOUR CLASS", pad, top, UiTheme.TextMuted);
            var x = pad;
            // Each class toggle is 230 px wide, and x moves 242 px, leaving a 12 px gap.
            foreach (var id in PlayableClasses.All)
            {
                Widgets.Toggle(
                    new UiButton
                    {
                        Id = "class-" + id,
                        Label = id,
                        SubLabel = id == "Warrior" ? "Cleave, guard, charge, taunt" : "Bow, poison, blink",
                        Selected = Rooms.ClassId == id
                    },
                    x, top + 20f, 230f, accent);
                x += 242f;
            }

            x += 12f;
            Widgets.Toggle(
                new UiButton { Id = "reset", Label = "Reset", SubLabel = "Every bar to +0 %" },
                x, top + 20f, 190f, accent);
            x += 202f;
            // Just enough: an even spread up to this level's minimum.
            Widgets.Toggle(
                new UiButton { Id = "minimum", Label = "Just enough", SubLabel = "Smallest even spread" },
                x, top + 20f, 200f, accent);

            // Null when acceptable; otherwise the first validator error, or failing that the
            // missing difficulty. It is passed as DisabledReason.
            var reason = check.IsAcceptable
                ? null
                : check.Errors.Count > 0
                    ? check.Errors[0]
                    : "Needs " + HudText.Percent(check.MinimumPercent - check.DifficultyPercent) +
                        " more difficulty";
            Widgets.Button(
                new UiButton
                {
                    Id = "start",
                    Label = "Start level",
                    SubLabel = "Five waves, 60 s each, as " + Rooms.ClassId,
                    KeyCap = "Enter",
                    Primary = true,
                    DisabledReason = reason
                },
                size.X - pad - 340f, top + 18f, 340f, accent);

            Text(_small, 12,
                "[Up/Down] creature   [Tab] trait   [Left/Right] adjust   drag a bar with the mouse",
                pad, size.Y - pad - 10f, UiTheme.TextDisabled);
        }

        /// <summary>
        /// Linear search that returns -1 when the value is absent; HandleDrag clamps that -1 to 0.
        /// </summary>
        private static int IndexOf(IReadOnlyList<string> list, string value)
        {
            for (var i = 0; i < list.Count; i++)
            {
                if (list[i] == value)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
