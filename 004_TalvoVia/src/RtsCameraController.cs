using SFML.Graphics;
using SFML.System;
using SFML.Window;

namespace TalvoVia;

/// <summary>
/// Strategy-game camera on top of <see cref="Camera"/>: wheel zoom around the pointer within
/// <see cref="MinViewSize"/>..<see cref="MaxViewSize"/> and <see cref="Bounds"/>, and optional
/// keyboard, edge and drag panning. Call <see cref="Update"/> once per step.
/// </summary>
public sealed class RtsCameraController
{
    private readonly Camera camera;
    private Vector2f targetSize;
    private Vector2i? dragFrom;

    public RtsCameraController(Camera camera)
    {
        this.camera = camera ?? throw new ArgumentNullException(nameof(camera));
        targetSize = camera.Size;
    }

    /// <summary>World area the view stays in; an empty rectangle leaves the camera unbounded.</summary>
    public FloatRect Bounds { get; set; }
    public Vector2f MinViewSize { get; set; } = new(64f, 36f);
    public Vector2f MaxViewSize { get; set; } = new(8192f, 4608f);
    /// <summary>View size factor per wheel notch toward the player (below 1 zooms in).</summary>
    public float ZoomFactorPerNotch { get; set; } = 0.9f;
    public bool SmoothWheelZoom { get; set; }
    /// <summary>Share of the remaining zoom covered per second when smoothing.</summary>
    public float ZoomResponse { get; set; } = 12f;
    /// <summary>Whether the pointer (GUI coordinates) may zoom or pan the camera, e.g. not over a panel.</summary>
    public Func<Vector2f, bool> PointerFilter { get; set; } = _ => true;
    public bool EnableKeyboardScroll { get; set; } = true;
    public bool EnableEdgeScroll { get; set; } = true;
    public bool EnableDragPan { get; set; } = true;
    /// <summary>Pan speed in view widths per second.</summary>
    private const float ScrollSpeed = 0.8f;

    public void Update(float deltaSeconds)
    {
        var game = Game.ActiveGame!;
        var pointerAllowed = PointerFilter(game.MouseUiPosition);
        if (game.WheelDelta != 0f && pointerAllowed)
        {
            targetSize = ClampSize(targetSize * MathF.Pow(ZoomFactorPerNotch, game.WheelDelta));
        }

        targetSize = ClampSize(targetSize);
        var size = camera.Size;
        var next = SmoothWheelZoom
            ? size + ((targetSize - size) * Math.Min(1f, ZoomResponse * deltaSeconds))
            : targetSize;
        if (!next.Equals(size))
        {
            // The world point under the pointer stays under it.
            var anchor = pointerAllowed ? game.MouseWorldPosition : camera.Position;
            camera.Size = next;
            camera.Position = anchor + new Vector2f((camera.Position.X - anchor.X) * next.X / size.X, (camera.Position.Y - anchor.Y) * next.Y / size.Y);
        }

        var pan = new Vector2f(0f, 0f);
        if (EnableKeyboardScroll)
        {
            pan += new Vector2f(
                (game.IsKeyDown(Keyboard.Key.Right) ? 1f : 0f) - (game.IsKeyDown(Keyboard.Key.Left) ? 1f : 0f),
                (game.IsKeyDown(Keyboard.Key.Down) ? 1f : 0f) - (game.IsKeyDown(Keyboard.Key.Up) ? 1f : 0f));
        }

        var mouse = game.MousePosition;
        if (EnableEdgeScroll && pointerAllowed)
        {
            const int Edge = 8;
            var window = game.Window.Size;
            pan += new Vector2f(
                mouse.X < Edge ? -1f : mouse.X >= window.X - Edge ? 1f : 0f,
                mouse.Y < Edge ? -1f : mouse.Y >= window.Y - Edge ? 1f : 0f);
        }

        camera.Move(pan * (ScrollSpeed * camera.Size.X * deltaSeconds));
        if (EnableDragPan && game.IsMouseButtonDown(Mouse.Button.Middle) && (dragFrom is not null || pointerAllowed))
        {
            if (dragFrom is { } from)
            {
                var perPixel = camera.Size.X / Math.Max(1u, game.Window.Size.X);
                camera.Move(new Vector2f((from.X - mouse.X) * perPixel, (from.Y - mouse.Y) * perPixel));
            }

            dragFrom = mouse;
        }
        else
        {
            dragFrom = null;
        }

        if (Bounds.Width > 0f && Bounds.Height > 0f)
        {
            camera.ClampToBounds(Bounds);
        }
    }

    /// <summary>Scales the size (keeping its aspect) into Min..Max and, with bounds, to fit inside them.</summary>
    private Vector2f ClampSize(Vector2f size)
    {
        var max = MaxViewSize.X;
        if (Bounds.Width > 0f && Bounds.Height > 0f)
        {
            max = Math.Min(max, Math.Min(Bounds.Width, Bounds.Height * size.X / size.Y));
        }

        var width = Math.Clamp(size.X, MinViewSize.X, Math.Max(MinViewSize.X, max));
        return new Vector2f(width, size.Y * width / size.X);
    }
}
