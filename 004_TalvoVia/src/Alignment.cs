namespace TalvoVia;

/// <summary>
/// Defines standardized alignment constants used to position UI elements or components
/// relative to their parent container.
/// </summary>
public enum Alignment
{
    // Top
    TOP,
    /// <summary>
    /// Each vertical band lists its horizontal variants in the order plain, left, right.
    /// </summary>
    TOP_LEFT,
    TOP_RIGHT,

    // Center
    CENTER,
    CENTER_LEFT,
    CENTER_RIGHT,

    // Bottom
    BOTTOM,
    BOTTOM_LEFT,
    BOTTOM_RIGHT
}
