using SFML.Graphics;
using SFML.System;
using TheChallenger.Match;

namespace TheChallenger.Game;

/// <summary>
/// The arena's ground plane on screen: 32 pixels per metre, world X to screen X and world Z to
/// screen Y.
/// </summary>
public static class WorldView
{
    public const float PixelsPerMetre = 32f;

    public static float ToPixels(float metres) => metres * PixelsPerMetre;

    public static Vector2f ToScreen(float x, float z) => new(x * PixelsPerMetre, z * PixelsPerMetre);

    public static (float X, float Z) ToWorld(Vector2f screen) => (screen.X / PixelsPerMetre, screen.Y / PixelsPerMetre);

    /// <summary>The arena floor in screen pixels.</summary>
    public static FloatRect ArenaRect(ArenaGeometry arena) => new(
        ToPixels(arena.CenterX - arena.HalfExtentX), ToPixels(arena.CenterZ - arena.HalfExtentZ),
        ToPixels(arena.HalfExtentX * 2f), ToPixels(arena.HalfExtentZ * 2f));
}
