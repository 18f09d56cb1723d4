using SFML.Graphics;
using SFML.System;

namespace TalvoVia;

/// <summary>
/// Pure helpers for the lighting pass: light-map sizing, ray angles and counts,
/// mask UV mapping, proximity culling tests and the triangle fan for one light.
/// </summary>
internal static class LightingMath
{
    /// <summary>
    /// Offscreen texture dimensions for a <b>world-rect</b> light map (world units,
    /// not window pixels).
    /// </summary>
    public static (uint Width, uint Height) MapSize(float worldWidth, float worldHeight, float qualityScale)
    {
        // Ceiling keeps a partial texel at the edge, and the floor of 1 keeps a zero or negative
        // world size from asking for an empty texture.
        uint width = (uint)Math.Max(1f, MathF.Ceiling(worldWidth * qualityScale));
        uint height = (uint)Math.Max(1f, MathF.Ceiling(worldHeight * qualityScale));
        return (width, height);
    }

    /// <summary>
    /// World angle for ray index <paramref name="index"/> of <paramref name="rayCount"/>.
    /// </summary>
    public static float RayAngle(int index, int rayCount) => index / (float)rayCount * MathF.Tau;

    /// <summary>
    /// Offset/scale mapping world coordinates into a <c>[0,1]</c>-UV shader space.
    /// When the offscreen map uses an inverted-Y view (world Y down matches texel Y),
    /// set <paramref name="flipY"/> so mask lookup matches drawn light glows.
    /// </summary>
    public static (Vector2f Origin, Vector2f Size) MaskUvTransform(FloatRect worldBounds, bool flipY)
    {
        // Zero width or height gives an infinite factor here; callers must pass non-empty bounds.
        float invW = 1f / worldBounds.Width;
        float invH = 1f / worldBounds.Height;
        // With flipY the origin moves to the bottom edge and the Y scale turns negative, so Top
        // maps to v = 1 and Top + Height to v = 0.
        float originY = flipY ? worldBounds.Top + worldBounds.Height : worldBounds.Top;
        float scaleY = flipY ? -invH : invH;
        return (
            new Vector2f(worldBounds.Left, originY),
            new Vector2f(invW, scaleY)
        );
    }

    /// <summary>
    /// Expects the origin and inverse size from MaskUvTransform, not the raw rect; points outside
    /// the bounds land outside 0..1.
    /// </summary>
    public static Vector2f MaskUv(Vector2f world, Vector2f origin, Vector2f sizeInv) =>
        new((world.X - origin.X) * sizeInv.X, (world.Y - origin.Y) * sizeInv.Y);

    public static int RaysForRadius(float radius, float arcStep, int min, int max)
    {
        // Sorting min and max first keeps Math.Clamp from throwing when a caller swaps them.
        int floor = Math.Min(min, max);
        int ceiling = Math.Max(min, max);
        // One ray per arcStep of circumference, e.g. radius 100 with step 11 gives ceil(628.3 /
        // 11) = 58 rays before clamping; a negative radius counts as 0 and the step floor of 0.001
        // avoids dividing by zero.
        return Math.Clamp(
            (int)MathF.Ceiling(MathF.Tau * MathF.Max(0f, radius) /
                               MathF.Max(0.001f, arcStep)),
            floor,
            ceiling);
    }

    /// <summary>
    /// Scales the longer world side to about targetTexels, e.g. 1280 over a 2560-wide world gives
    /// 0.5; the result stays within 0.01..cap.
    /// </summary>
    public static float MapScaleForWorld(
        float worldWidth,
        float worldHeight,
        float targetTexels,
        float cap) =>
        Math.Clamp(
            targetTexels / MathF.Max(1f, MathF.Max(worldWidth, worldHeight)),
            0.01f,
            cap);

    public static bool CircleIntersectsBounds(Vector2f center, float radius, FloatRect bounds)
    {
        // Clamping the centre into the rect gives its nearest point, so a centre inside the rect
        // has distance 0 and always counts as intersecting.
        float nearestX = Math.Clamp(center.X, bounds.Left, bounds.Left + bounds.Width);
        float nearestY = Math.Clamp(center.Y, bounds.Top, bounds.Top + bounds.Height);
        float dx = center.X - nearestX;
        float dy = center.Y - nearestY;
        // Squared distances avoid a square root; touching at exactly the radius counts as a hit.
        return dx * dx + dy * dy <= radius * radius;
    }

    /// <summary>Scale each channel by <paramref name="intensity"/> (0–1).</summary>
    public static Color Scale(Color color, float intensity)
    {
        // Alpha is left as is; only the colour channels dim.
        float k = Math.Clamp(intensity, 0f, 1f);
        return new Color(
            (byte)(color.R * k),
            (byte)(color.G * k),
            (byte)(color.B * k),
            color.A);
    }

    /// <summary>
    /// Brightness factor for a blocked ray end: 1 while <paramref name="hitFraction"/>
    /// is within <paramref name="falloff"/>, then falling linearly to 0 at the full ray length.
    /// </summary>
    public static float BlockedEdgeFade(float hitFraction, float falloff)
    {
        float hit = Math.Clamp(hitFraction, 0f, 1f);
        float start = Math.Clamp(falloff, 0f, 1f);
        // Example: falloff 0.6, hit 0.8 gives (1 - 0.8) / 0.4 = 0.5.
        if (hit <= start) return 1f;
        // The 0.0001 floor keeps a falloff of 1 from dividing by zero; that case only reaches here
        // with hit 1 and returns 0.
        return (1f - hit) / MathF.Max(0.0001f, 1f - start);
    }

    /// <summary>
    /// Ray fan vertex count: each of N rays is one triangle without a core, or a
    /// quad (two triangles) plus one core triangle when the light has an inner glow.
    /// </summary>
    public static int FanVertexCount(int rayCount, bool hasCore) =>
        rayCount * (hasCore ? 9 : 3);

    /// <summary>
    /// Writes the ray fan for one light into <paramref name="buffer"/> starting at
    /// <paramref name="offset"/>, triangle-list, and returns the next free offset.
    /// With no core each ray is one triangle (center, end<sub>i</sub>,
    /// end<sub>i+1</sub>); with a core each ray adds the core triangle
    /// center→inner<sub>i</sub>→inner<sub>i+1</sub> plus a quad from the
    /// <paramref name="inners"/> out to the ends.
    /// </summary>
    public static int AppendLightFan(
        Vertex[] buffer,
        int offset,
        Vector2f center,
        Color coreColor,
        ReadOnlySpan<Vector2f> ends,
        ReadOnlySpan<Color> endColors,
        ReadOnlySpan<Vector2f> inners = default)
    {
        int rayCount = ends.Length;
        // The core path runs only when there is exactly one inner point per ray; any other length
        // falls back to plain triangles.
        bool hasCore = inners.Length == rayCount;
        for (int i = 0; i < rayCount; i++)
        {
            // The last ray wraps to ray 0 so the fan closes into a full circle.
            int j = i + 1 == rayCount ? 0 : i + 1;
            if (!hasCore)
            {
                buffer[offset++] = new Vertex(center, coreColor);
                buffer[offset++] = new Vertex(ends[i], endColors[i]);
                buffer[offset++] = new Vertex(ends[j], endColors[j]);
            }
            else
            {
                // Nine vertices per ray, matching FanVertexCount; the buffer needs that many free
                // slots past offset.
                buffer[offset++] = new Vertex(center, coreColor);
                buffer[offset++] = new Vertex(inners[i], coreColor);
                buffer[offset++] = new Vertex(inners[j], coreColor);
                // The two triangles inner_i, end_i, end_j and inner_i, end_j, inner_j together
                // cover the ring segment between the inner point and the end.
                buffer[offset++] = new Vertex(inners[i], coreColor);
                buffer[offset++] = new Vertex(ends[i], endColors[i]);
                buffer[offset++] = new Vertex(ends[j], endColors[j]);
                buffer[offset++] = new Vertex(inners[i], coreColor);
                buffer[offset++] = new Vertex(ends[j], endColors[j]);
                buffer[offset++] = new Vertex(inners[j], coreColor);
            }
        }
        return offset;
    }
}
