namespace TalvoVia;

/// <summary>Whether the game runs with a window or headless (no SFML window).</summary>
public enum GameHostMode
{
    /// <summary>
    /// Headless runs without creating an SFML window.
    /// </summary>
    Windowed,
    Headless
}
