using SFML.Graphics;
using SFML.System;
using SFML.Window;
using TalvoVia;

namespace TheChallenger.Game;

/// <summary>A full-window menu screen: immediate-mode widgets drawn in the GUI pass, clicks read in the next step.</summary>
public abstract class ScreenBase : GameObject
{
    protected ScreenBase(ChallengerRooms rooms) : base("", false)
    {
        Rooms = rooms;
        Widgets = new UiWidgets();
    }

    public ChallengerRooms Rooms { get; }

    private protected UiWidgets Widgets { get; }

    /// <summary>Starts the frame's widgets, paints the background and returns the GUI size.</summary>
    protected Vector2f BeginFrame()
    {
        Widgets.BeginFrame(Engine.MouseUiPosition, Engine.UiScale);
        var size = Engine.UiSize;
        Widgets.Panel(0f, 0f, size.X, size.Y, UiTheme.Background);
        return size;
    }

    /// <summary>The id of the button under a fresh left click (buttons as drawn last frame), or null.</summary>
    protected string? ClickedButton()
    {
        if (!Engine.IsMouseButtonPressed(Mouse.Button.Left)) return null;
        var mouse = Engine.MouseUiPosition;
        foreach (var (id, bounds) in Widgets.Hits)
            if (bounds.Contains(mouse.X, mouse.Y)) return id;
        return null;
    }

    /// <summary>Draws a label at a GUI point, crisp at the window's scale (the arena HUD draws with it too).</summary>
    internal static void Text(TextLabel label, uint size, string text, float x, float y, Color color)
    {
        UiText.Crisp(label, size, TalvoVia.Game.ActiveGame!.UiScale);
        label.Value = text;
        label.Color = color;
        label.Position = new Vector2f(x, y);
        label.Draw();
    }

    internal static float Measure(TextLabel label, uint size, string text)
    {
        UiText.Crisp(label, size, TalvoVia.Game.ActiveGame!.UiScale);
        label.Value = text;
        label.Position = new Vector2f(0f, 0f);
        return label.GlobalBounds.Width;
    }
}
