/*
 * Shows the level catalogue as a grid of cards five wide and passes the chosen level to Rooms
 * before switching to the "config" screen. Loop reads arrow keys, Enter, Esc and clicked ids.
 * DrawGUI lays the grid out again each frame, moves the highlight to any card under the mouse, and
 * registers each card's rectangle under the id "level-{index}", which Loop parses back into an
 * index. The two methods share only _selected, an index into the level list.
 */
using TalvoVia;
using SFML.Graphics;
using SFML.System;
using SFML.Window;
using TheChallenger.Contracts;

namespace TheChallenger.Game;

/// <summary>Picks the level for a solo run: every level with its difficulty floor, hazards and creatures.</summary>
public sealed class LevelSelectScreen : ScreenBase
{
    private readonly TextLabel _heading = new(GameAssets.BoldFont, 30);
    private readonly TextLabel _badge = new(GameAssets.BoldFont, 34);
    private readonly TextLabel _name = new(GameAssets.BoldFont, 20);
    private readonly TextLabel _body = new(GameAssets.MainFont, 13);
    private readonly RectangleShape _band = new();
    private const int Columns = 5;
    /// <summary>
    /// Index of the highlighted card. Loop clamps it to the list's ends, and DrawGUI overwrites it
    /// whenever the mouse rests on a card.
    /// </summary>
    private int _selected;

    public LevelSelectScreen(ChallengerRooms rooms) : base(rooms)
    {
        // IndexOf gives -1 when the remembered level is not in the list, so Math.Max falls back to
        // the first card.
        _selected = Math.Max(0, IndexOf(rooms.SelectedLevel));
    }

    /// <summary>
    /// Read from Rooms.Content on every access, so no copy of the list is kept here.
    /// </summary>
    private IReadOnlyList<LevelDefinition> LevelList => Rooms.Content.Levels;

    public override void Loop()
    {
        if (Engine.IsKeyPressed(Keyboard.Key.Escape)) { Rooms.Go("menu"); return; }
        int count = LevelList.Count;
        // Left and Right step along the flat index, so Right from the end of a row moves to the
        // first card of the next row. With 10 levels, Right at index 9 stays at 9.
        if (Engine.IsKeyPressed(Keyboard.Key.Right)) _selected = Math.Min(count - 1, _selected + 1);
        if (Engine.IsKeyPressed(Keyboard.Key.Left)) _selected = Math.Max(0, _selected - 1);
        // Up and Down jump a whole row. With 12 levels, Down from index 8 would give 13, which is
        // clamped to 11: the last card rather than the one below.
        if (Engine.IsKeyPressed(Keyboard.Key.Down)) _selected = Math.Min(count - 1, _selected + Columns);
        if (Engine.IsKeyPressed(Keyboard.Key.Up)) _selected = Math.Max(0, _selected - Columns);
        // Returning right away stops the same frame's click from opening a second level.
        if (Engine.IsKeyPressed(Keyboard.Key.Enter)) { Open(_selected); return; }

        var clicked = ClickedButton();
        // Only ids with the six-character "level-" prefix and a numeric tail count; any other
        // button id is ignored.
        if (clicked is not null && clicked.StartsWith("level-", StringComparison.Ordinal)
            && int.TryParse(clicked.AsSpan(6), out int picked))
            Open(picked);
    }

    private void Open(int index)
    {
        // The level is stored in Rooms before the switch, so the next screen starts from this
        // choice.
        Rooms.SelectLevel(LevelList[index]);
        Rooms.Go("config");
    }

    /// <summary>
    /// Matches by reference, so it finds the exact instance Rooms holds, not just an equal one.
    /// </summary>
    private int IndexOf(LevelDefinition level)
    {
        for (int i = 0; i < LevelList.Count; i++)
            if (ReferenceEquals(LevelList[i], level)) return i;
        return -1;
    }

    public override void DrawGUI()
    {
        var size = BeginFrame();
        float pad = 24f;
        float gap = 16f;
        float top = 112f;
        // Splits the width left after the margins and gaps among five columns; a 1280-wide window
        // gives (1280 - 48 - 64) / 5 = 233.6.
        float cardWidth = (size.X - pad * 2f - gap * (Columns - 1)) / Columns;
        // Ceiling division: 10 levels give (10 + 4) / 5 = 2 rows, and 11 give 3.
        int rows = (LevelList.Count + Columns - 1) / Columns;
        // Shares the height below the header and above the 64-pixel footer among the rows, capped
        // at 340. At 720 high with 2 rows, (720 - 64 - 112 - 16) / 2 = 264.
        float cardHeight = Math.Min(340f, (size.Y - 64f - top - gap * (rows - 1)) / rows);
        var mouse = Engine.MouseUiPosition;

        for (int i = 0; i < LevelList.Count; i++)
        {
            int column = i % Columns, row = i / Columns;
            float x = pad + column * (cardWidth + gap), y = top + row * (cardHeight + gap);
            var hit = new FloatRect(x, y, cardWidth, cardHeight);
            // Hover wins over the keyboard, because this runs every frame after Loop has moved the
            // highlight.
            if (hit.Contains(mouse.X, mouse.Y)) _selected = i;
            DrawCard(LevelList[i], x, y, cardWidth, cardHeight, i == _selected);
            // The id format is the one Loop expects back from ClickedButton.
            Widgets.Hits.Add(($"level-{i}", hit));
        }

        Text(_body, 13, "[Arrows] choose    [Enter] configure    [Esc] back", pad, size.Y - pad - 18f, UiTheme.TextMuted);
        Text(_heading, 30, "Choose a level", pad, pad, UiTheme.Text);
        Text(_body, 13, "Every level asks for a minimum difficulty. You set the creatures' traits on the next screen.",
            pad, pad + 44f, UiTheme.TextMuted);
    }

    /// <summary>
    /// Builds each card from top to bottom: a 76-pixel band tiled with the level's floor art and
    /// edged in its accent, the padded number, the name, the wrapped summary, the minimum
    /// difficulty pill, then creature chips. The hazard line is anchored to the card's bottom edge.
    /// </summary>
    private void DrawCard(LevelDefinition level, float x, float y, float w, float h, bool selected)
    {
        var theme = ArenaPalette.From(level.Palette);
        Widgets.Panel(x, y, w, h, UiTheme.Surface, selected ? theme.Accent : UiTheme.Outline, selected ? 2f : 1f);

        // The level's own ground, so the picker reads as a set of places rather than text boxes.
        _band.Position = new Vector2f(x + 1f, y + 1f);
        _band.Size = new Vector2f(w - 2f, 76f);
        _band.FillColor = ArenaPalette.Lighten(theme.Ground, 0.2f);
        EnvironmentArt.Shared.Tile(_band, EnvironmentArt.FloorFor(level.Number));
        Engine.Target.Draw(_band);
        Widgets.Panel(x + 1f, y + 76f - 3f, w - 2f, 4f, theme.Accent);

        // The "00" format pads the number, so level 7 shows as "07".
        Text(_badge, 34, $"{level.Number:00}", x + 14f, y + 18f, theme.Accent);
        float ty = y + 76f + 12f;
        Text(_name, 20, level.Name, x + 14f, ty, UiTheme.Text);
        ty += 30f;
        UiText.Crisp(_body, 13, Engine.UiScale);
        string summary = UiText.Wrap(_body, level.Summary, w - 28f);
        Text(_body, 13, summary, x + 14f, ty, UiTheme.TextMuted);
        // Advances 18 pixels per summary line, counting at most four lines. A six-line summary
        // still moves down only 18 * 4 + 10 = 82 pixels.
        ty += 18f * Math.Min(4, summary.Split('\n').Length) + 10f;

        Widgets.Pill(x + 14f, ty, $"MIN {level.MinDifficultyPercent} %", ArenaPalette.Darken(theme.Accent, 0.7f), theme.Accent);
        ty += 32f;

        // The creatures this level is built from, as chips that wrap within the card.
        float chipX = x + 14f;
        foreach (string typeId in level.RosterTypesInOrder(Rooms.Content.CreatureTypes))
        {
            // A type id missing from the catalogue is shown as the raw id.
            string label = Rooms.Content.CreatureTypes.Find(typeId)?.Label ?? typeId;
            float chipWidth = Measure(_body, 12, label) + 18f;
            // A chip that would pass within 12 pixels of the right edge starts a new row 28 pixels
            // lower.
            if (chipX + chipWidth > x + w - 12f) { chipX = x + 14f; ty += 28f; }
            // Stops adding chips once a row would fall within 44 pixels of the bottom, leaving
            // room for the hazard line at h - 28.
            if (ty > y + h - 44f) break;
            // Pill returns the width it drew, so the next chip starts 6 pixels after it.
            chipX += Widgets.Pill(chipX, ty, label, UiTheme.SurfaceRaised, UiTheme.Text) + 6f;
        }

        // Labels are made unique after mapping, so two meteor hazards read as a single "meteors".
        string hazards = level.Hazards.Count == 0
            ? "No hazards"
            : "Hazards: " + string.Join(", ", level.Hazards.Select(hazard => HazardLabel(hazard.Kind)).Distinct());
        Text(_body, 13, hazards, x + 14f, y + h - 28f, level.Hazards.Count == 0 ? UiTheme.TextMuted : UiTheme.Attention);
    }

    /// <summary>
    /// Maps the known hazard kinds to readable words; any other kind is shown unchanged.
    /// </summary>
    internal static string HazardLabel(string kind) => kind switch
    {
        "meteor" => "meteors",
        "burningGround" => "burning ground",
        "frostPatch" => "frost",
        "venomFissure" => "venom",
        "lightning" => "lightning",
        _ => kind,
    };
}
