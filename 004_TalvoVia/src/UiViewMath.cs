using SFML.Graphics;
using SFML.System;

namespace TalvoVia;

/// <summary>Where the GUI canvas sits in the window for each <see cref="UiScaleMode"/>.</summary>
internal static class UiViewMath
{
    /// <summary>View center and size in GUI units, its viewport (0..1 of the window) and GUI pixels per unit.</summary>
    public struct Layout
    {
        public Vector2f Center;
        public Vector2f Size;
        public FloatRect Viewport;
        public float Scale;
    }

    /// <summary>
    /// Pixel: one GUI unit per window pixel. Fit: the logical canvas scaled to fit whole, letterboxed
    /// and centred. Expand: the same scale, but the canvas grows along the longer axis to fill the window.
    /// </summary>
    public static Layout Compute(Vector2u window, float logicalWidth, float logicalHeight, UiScaleMode mode)
    {
        float width = Math.Max(1u, window.X);
        float height = Math.Max(1u, window.Y);
        var size = new Vector2f(width, height);
        var viewport = new FloatRect(0f, 0f, 1f, 1f);
        var scale = 1f;
        if (mode != UiScaleMode.Pixel && logicalWidth > 0f && logicalHeight > 0f)
        {
            scale = Math.Min(width / logicalWidth, height / logicalHeight);
            if (mode == UiScaleMode.Fit)
            {
                size = new Vector2f(logicalWidth, logicalHeight);
                var shownWidth = logicalWidth * scale / width;
                var shownHeight = logicalHeight * scale / height;
                viewport = new FloatRect((1f - shownWidth) / 2f, (1f - shownHeight) / 2f, shownWidth, shownHeight);
            }
            else
            {
                size = new Vector2f(width / scale, height / scale);
            }
        }

        return new Layout { Center = new Vector2f(size.X / 2f, size.Y / 2f), Size = size, Viewport = viewport, Scale = scale };
    }
}
