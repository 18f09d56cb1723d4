/*
 * Computes the playfield's screen viewport and the camera view size, with zoom width held between
 * the min and max metre limits.
 */
using SFML.Graphics;
using SFML.System;

namespace TheChallenger.Game;

/// <summary>Shared fixed-screen board layout plus RTS zoom limits.</summary>
public static class CameraGeometry
{
    public const float InitialWidthMetres = 38;
    public const float MinWidthMetres = 22;
    public const float MaxWidthMetres = 58;

    public static FloatRect PlayfieldViewport(float uiHeight, int players = 4)
    {
        float height = Math.Max(1, uiHeight);
        float top = Math.Min(128 / height, 0.2f);
        // Bands are fractions of the screen height: the top is at most 0.2, and the bottom grows
        // 44 per player from a floor of 124, capped at 0.3. E.g. height 800 with 4 players gives
        // top 0.16 and lower 216/800 = 0.27, leaving 0.57.
        float lower = Math.Min(Math.Max(124, 40 + 44 * Math.Clamp(players, 1, 4)) / height, .30f);
        return new(0, top, 1, 1 - top - lower);
    }

    public static Vector2f ViewSize(float widthMetres, float aspect)
    {
        var width = ClampWidth(widthMetres) * WorldView.PixelsPerMetre;
        // Height follows width through aspect, so zooming keeps the viewport's proportions.
        return new(width, width * aspect);
    }

    public static float ClampWidth(float widthMetres) =>
        Math.Clamp(widthMetres, MinWidthMetres, MaxWidthMetres);
}
