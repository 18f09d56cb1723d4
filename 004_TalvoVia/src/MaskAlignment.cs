using SFML.System;

namespace TalvoVia;

// One authoritative mask-offset convention shared by primitives and resource-backed
// masks, so native masks and generated overlays can never disagree about placement.
internal static class MaskAlignment
{
    /// <summary>
    /// Returns the offset to add to the anchor position to get the mask's top-left corner. For
    /// example, CENTER with size (20, 10) gives (-10, -5). Unknown values fall back to TOP_LEFT.
    /// </summary>
    public static Vector2f OffsetFor(Alignment alignment, Vector2f size)
    {
        return alignment switch
        {
            Alignment.TOP_LEFT => new Vector2f(0f, 0f),
            Alignment.TOP => new Vector2f(-size.X / 2f, 0f),
            Alignment.TOP_RIGHT => new Vector2f(-size.X, 0f),
            Alignment.CENTER_LEFT => new Vector2f(0f, -size.Y / 2f),
            Alignment.CENTER => new Vector2f(-size.X / 2f, -size.Y / 2f),
            Alignment.CENTER_RIGHT => new Vector2f(-size.X, -size.Y / 2f),
            Alignment.BOTTOM_LEFT => new Vector2f(0f, -size.Y),
            Alignment.BOTTOM => new Vector2f(-size.X / 2f, -size.Y),
            Alignment.BOTTOM_RIGHT => new Vector2f(-size.X, -size.Y),
            _ => new Vector2f(0f, 0f)
        };
    }
}
