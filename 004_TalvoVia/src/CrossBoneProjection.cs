using System;
using SFML.Graphics;
using SFML.System;

namespace TalvoVia;

/// <summary>
/// Projects skeleton bone motion (world metres, y-up) into screen pixels (y-down) and builds the
/// textured quads that draw each bone or attached sprite.
/// </summary>
public static class CrossBoneProjection
{
    /// <summary>
    /// World-metres offset converted to positive-down screen pixels: X keeps its sign and Y is
    /// negated. Non-finite inputs give a zero offset.
    /// </summary>
    public static Vector2f ToScreenOffset(float worldX, float worldY, float pixelsPerMetre)
    {
        if (!float.IsFinite(worldX) || !float.IsFinite(worldY) || !float.IsFinite(pixelsPerMetre))
        {
            return new Vector2f(0f, 0f);
        }

        return new Vector2f(worldX * pixelsPerMetre, -worldY * pixelsPerMetre);
    }

    /// <summary>
    /// Screen degrees (y-down, SFML's sign convention) for a bone orientation quaternion: only the
    /// rotation about the camera axis projects into a 2D quad. Non-finite components project as
    /// unrotated.
    /// </summary>
    public static float ToScreenRotationDegrees(float x, float y, float z, float w)
    {
        if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z) || !float.IsFinite(w))
        {
            return 0f;
        }

        // These are the standard yaw terms of a quaternion-to-Euler conversion: the rotation about
        // z.
        float screenZComponent = 2f * ((w * z) + (x * y));
        float fullRotation = 1f - (2f * ((y * y) + (z * z)));
        // Negated because the world is y-up and the screen is y-down, which mirrors the turning
        // direction.
        return -(MathF.Atan2(screenZComponent, fullRotation) * 180f / MathF.PI);
    }

    /// <summary>
    /// Rotates an offset about the origin by a screen-degree rotation (y-down). Non-finite inputs
    /// rotate to zero.
    /// </summary>
    public static Vector2f RotateOffset(Vector2f offset, float degrees)
    {
        if (!float.IsFinite(offset.X) || !float.IsFinite(offset.Y) || !float.IsFinite(degrees))
        {
            return new Vector2f(0f, 0f);
        }

        // Returns the input unchanged so a zero rotation adds no rounding error.
        if (degrees == 0f)
        {
            return offset;
        }

        float radians = degrees * MathF.PI / 180f;
        float cos = MathF.Cos(radians);
        float sin = MathF.Sin(radians);
        return new Vector2f(
            (offset.X * cos) - (offset.Y * sin),
            (offset.X * sin) + (offset.Y * cos));
    }

    /// <summary>Sorting-depth bias for a bone: its render order, negated.</summary>
    public static int DepthBiasFromRenderOrder(int renderOrder) => -renderOrder;

    /// <summary>The vertex capacity <see cref="AppendBoneQuad"/> writes up to: four per bone.</summary>
    public static int MaxQuadVertices(int boneCount)
    {
        // Zero or negative counts give 0 rather than a negative array size.
        if (boneCount <= 0)
        {
            return 0;
        }

        return boneCount * 4;
    }

    /// <summary>
    /// Appends one bone's quad at <paramref name="offset"/> into <paramref name="buffer"/> as four
    /// vertices, starting at <paramref name="pivot"/>, extending <paramref name="lengthPixels"/>
    /// along the bone and rotated by <paramref name="rotationDegrees"/>, with
    /// <paramref name="source"/> as texture coordinates and the supplied tint colour. Non-finite
    /// length, thickness or rotation draw a zero-size quad, and a non-finite pivot is placed at the
    /// origin. Returns the number of vertices appended.
    /// </summary>
    public static int AppendBoneQuad(
        Vertex[] buffer,
        int offset,
        Vector2f pivot,
        float lengthPixels,
        float thicknessPixels,
        float rotationDegrees,
        IntRect source,
        Color tint)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        // An offset equal to Length passes here and is then rejected by the size check below with
        // the clearer message.
        if (offset < 0 || offset > buffer.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        if (offset + 4 > buffer.Length)
        {
            throw new ArgumentException(
                "The vertex buffer is too small for this bone; size it with MaxQuadVertices.",
                nameof(buffer));
        }

        // All three are zeroed together, so a single bad value collapses the whole quad to the
        // pivot rather than drawing part of it.
        if (!float.IsFinite(lengthPixels) || !float.IsFinite(thicknessPixels) || !float.IsFinite(rotationDegrees))
        {
            lengthPixels = 0f;
            thicknessPixels = 0f;
            rotationDegrees = 0f;
        }

        if (!float.IsFinite(pivot.X) || !float.IsFinite(pivot.Y))
        {
            pivot = new Vector2f(0f, 0f);
        }

        // Compute the rotation once per bone instead of once per corner.
        float radians = rotationDegrees * MathF.PI / 180f;
        float cos = MathF.Cos(radians);
        float sin = MathF.Sin(radians);

        // Rotates a point in bone space (x along the bone, y across it) about the pivot, using the
        // same formula as RotateOffset.
        Vector2f Corner(float alongBone, float acrossBone) => new(
            pivot.X + (alongBone * cos) - (acrossBone * sin),
            pivot.Y + (alongBone * sin) + (acrossBone * cos));

        float halfThickness = thicknessPixels / 2f;
        float right = source.Left + source.Width;
        float bottom = source.Top + source.Height;
        // The corners go in order: pivot top, tip top, tip bottom, pivot bottom, with texture
        // corners matching, so the source's left edge sits at the pivot.
        buffer[offset] = new Vertex(Corner(0f, -halfThickness), tint, new Vector2f(source.Left, source.Top));
        buffer[offset + 1] = new Vertex(Corner(lengthPixels, -halfThickness), tint, new Vector2f(right, source.Top));
        buffer[offset + 2] = new Vertex(Corner(lengthPixels, halfThickness), tint, new Vector2f(right, bottom));
        buffer[offset + 3] = new Vertex(Corner(0f, halfThickness), tint, new Vector2f(source.Left, bottom));
        return 4;
    }

    /// <summary>
    /// Appends a sprite attached to a bone: the quad is a source-pixel rectangle with an explicit
    /// origin, rotated about the attach pivot by <paramref name="rotationDegrees"/>.
    /// </summary>
    public static int AppendSpriteQuad(
        Vertex[] buffer,
        int offset,
        Vector2f pivot,
        Vector2f sizePixels,
        Vector2f originPixels,
        float rotationDegrees,
        IntRect source,
        Color tint)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        if (offset < 0 || offset > buffer.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        if (offset + 4 > buffer.Length)
        {
            throw new ArgumentException(
                "The vertex buffer is too small for this sprite; size it with MaxQuadVertices.",
                nameof(buffer));
        }

        if (!float.IsFinite(pivot.X) || !float.IsFinite(pivot.Y))
        {
            pivot = new Vector2f(0f, 0f);
        }

        // A non-finite origin or rotation zeroes the size as well, so the quad collapses to the
        // pivot.
        if (!float.IsFinite(sizePixels.X)
            || !float.IsFinite(sizePixels.Y)
            || !float.IsFinite(originPixels.X)
            || !float.IsFinite(originPixels.Y)
            || !float.IsFinite(rotationDegrees))
        {
            sizePixels = new Vector2f(0f, 0f);
            originPixels = new Vector2f(0f, 0f);
            rotationDegrees = 0f;
        }

        float radians = rotationDegrees * MathF.PI / 180f;
        float cos = MathF.Cos(radians);
        float sin = MathF.Sin(radians);

        Vector2f Corner(float x, float y) => new(
            pivot.X + (x * cos) - (y * sin),
            pivot.Y + (x * sin) + (y * cos));

        // The origin is subtracted, so that source point lands on the pivot and the rotation turns
        // about it: origin (8,16) on a 16x32 sprite rotates about its bottom centre.
        float left = -originPixels.X;
        float top = -originPixels.Y;
        float quadRight = left + sizePixels.X;
        float quadBottom = top + sizePixels.Y;
        float sourceRight = source.Left + source.Width;
        float sourceBottom = source.Top + source.Height;

        buffer[offset] = new Vertex(Corner(left, top), tint, new Vector2f(source.Left, source.Top));
        buffer[offset + 1] = new Vertex(Corner(quadRight, top), tint, new Vector2f(sourceRight, source.Top));
        buffer[offset + 2] = new Vertex(Corner(quadRight, quadBottom), tint, new Vector2f(sourceRight, sourceBottom));
        buffer[offset + 3] = new Vertex(Corner(left, quadBottom), tint, new Vector2f(source.Left, sourceBottom));
        return 4;
    }

    /// <summary>
    /// Builds a quad of the given thickness spanning from and to, with the source's left edge at
    /// from.
    /// </summary>
    public static int AppendSegmentQuad(
        Vertex[] buffer,
        int offset,
        Vector2f from,
        Vector2f to,
        float thicknessPixels,
        IntRect source,
        Color tint)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        if (offset < 0 || offset > buffer.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        if (offset + 4 > buffer.Length)
        {
            throw new ArgumentException(
                "The vertex buffer is too small for this bone; size it with MaxQuadVertices.",
                nameof(buffer));
        }

        if (!float.IsFinite(from.X)
            || !float.IsFinite(from.Y)
            || !float.IsFinite(to.X)
            || !float.IsFinite(to.Y)
            || !float.IsFinite(thicknessPixels))
        {
            from = new Vector2f(0f, 0f);
            to = new Vector2f(0f, 0f);
            thicknessPixels = 0f;
        }

        float dx = to.X - from.X;
        float dy = to.Y - from.Y;
        float length = MathF.Sqrt(dx * dx + dy * dy);
        float offsetX = 0f;
        float offsetY = 0f;
        // A segment of almost zero length has no direction, so it draws with no width instead of
        // dividing by zero.
        if (length > 1e-6f)
        {
            float halfThickness = thicknessPixels / 2f;
            // (dy, -dx)/length is the unit normal, scaled by half thickness; from (0,0) to (10,0)
            // at thickness 4 offsets by (0,-2).
            offsetX = dy / length * halfThickness;
            offsetY = -dx / length * halfThickness;
        }

        float right = source.Left + source.Width;
        float bottom = source.Top + source.Height;
        buffer[offset] = new Vertex(new Vector2f(from.X + offsetX, from.Y + offsetY), tint, new Vector2f(source.Left, source.Top));
        buffer[offset + 1] = new Vertex(new Vector2f(to.X + offsetX, to.Y + offsetY), tint, new Vector2f(right, source.Top));
        buffer[offset + 2] = new Vertex(new Vector2f(to.X - offsetX, to.Y - offsetY), tint, new Vector2f(right, bottom));
        buffer[offset + 3] = new Vertex(new Vector2f(from.X - offsetX, from.Y - offsetY), tint, new Vector2f(source.Left, bottom));
        return 4;
    }
}
