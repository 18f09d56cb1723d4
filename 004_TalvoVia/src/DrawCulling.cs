using System;
using SFML.Graphics;

namespace TalvoVia;

/// <summary>
/// Small, testable helpers for skipping off-view sprites before building renderer batches.
/// Coordinates are in the same space as the supplied rectangles.
/// </summary>
public static class DrawCulling
{
    public static FloatRect ExpandView(FloatRect view, float margin)
    {
        // A zero margin returns the view unchanged.
        if (margin == 0f)
            return view;
        return new FloatRect(
            view.Left - margin,
            view.Top - margin,
            MathF.Max(0f, view.Width + margin * 2f),
            MathF.Max(0f, view.Height + margin * 2f));
    }

    public static bool Intersects(FloatRect itemBounds, FloatRect view)
    {
        // Inclusive comparisons, so rectangles that only touch at an edge count as intersecting.
        return itemBounds.Left <= view.Left + view.Width &&
               view.Left <= itemBounds.Left + itemBounds.Width &&
               itemBounds.Top <= view.Top + view.Height &&
               view.Top <= itemBounds.Top + itemBounds.Height;
    }

    public static bool IsVisible(FloatRect itemBounds, FloatRect view, float margin = 0f)
    {
        return Intersects(itemBounds, ExpandView(view, margin));
    }
}
