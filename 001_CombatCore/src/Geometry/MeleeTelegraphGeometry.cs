/*
 * Builds the capsule footprint that melee telegraphs draw and that
 * MeleeGeometry.CapsuleOverlapsCircle hit-tests. The overloads take dimensions from the tuning's
 * Slash values, from a weapon shape, or from explicit arguments, and all end in CreateCapsule.
 * NormalizeDirection is shared so that a bad direction falls back to +Y in both drawing and hit
 * tests.
 */
using System.Numerics;

namespace CombatCore.Geometry;

public static class MeleeTelegraphGeometry
{
    public static CapsuleFootprint CreateSlashCapsule(Vector2 origin, Vector2 direction)
        => CreateSlashCapsule(origin, direction, MeleeTuning.Default);

    public static CapsuleFootprint CreateSlashCapsule(Vector2 origin, Vector2 direction, MeleeTuning tuning)
    {
        ArgumentNullException.ThrowIfNull(tuning);
        return CreateCapsule(origin, direction, tuning.SlashOffset, tuning.SlashLength, tuning.SlashWidth, tuning.SlashLateralOffset);
    }

    /// <summary>Build the capsule footprint for the given weapon shape.</summary>
    public static CapsuleFootprint CreateSlashCapsule(Vector2 origin, Vector2 direction, in MeleeWeaponShape shape)
        => CreateCapsule(origin, direction, shape.Offset, shape.Length, shape.Width, shape.LateralOffset);

    public static CapsuleFootprint CreateCapsule(Vector2 origin, Vector2 direction, float offset, float length, float width)
        => CreateCapsule(origin, direction, offset, length, width, 0f);

    public static CapsuleFootprint CreateCapsule(
        Vector2 origin,
        Vector2 direction,
        float offset,
        float length,
        float width,
        float lateralOffset)
    {
        // Offset, length and radius are clamped to zero or more, while lateralOffset keeps its
        // sign. A negative lateral offset moves the capsule to the opposite side.
        Vector2 normalizedDirection = NormalizeDirection(direction);
        float clampedOffset = MathF.Max(0f, offset);
        float clampedLength = MathF.Max(0f, length);
        float radius = MathF.Max(0f, width * 0.5f);

        // For a facing of (0,1), side is (1,0), so a positive lateral offset shifts the capsule
        // toward +X.
        Vector2 side = new(normalizedDirection.Y, -normalizedDirection.X);
        Vector2 start = origin + normalizedDirection * clampedOffset + side * lateralOffset;
        Vector2 end = start + normalizedDirection * clampedLength;
        Vector2 center = (start + end) * 0.5f;
        // Tip-to-tip length including both rounded caps. Example: length 1.5 and width 0.6 give
        // 2.1.
        float totalLength = clampedLength + radius * 2f;
        // Atan2(X, Y) gives 0 when facing +Y and π/2 when facing +X, which matches the +Z-is-zero
        // convention.
        float yaw = MathF.Atan2(normalizedDirection.X, normalizedDirection.Y);

        return new CapsuleFootprint(
            start,
            end,
            center,
            normalizedDirection,
            clampedOffset,
            radius,
            clampedLength,
            totalLength,
            yaw,
            lateralOffset);
    }

    public static Vector2 NormalizeDirection(Vector2 direction)
    {
        float lengthSquared = direction.LengthSquared();
        // A squared length at or below 1e-4 (length 0.01 or less), or a non-finite one, yields
        // (0,1) instead of a NaN from normalizing.
        return !float.IsFinite(lengthSquared) || lengthSquared <= 1e-4f
            ? new Vector2(0f, 1f)
            : Vector2.Normalize(direction);
    }

    /// <summary>
    /// An immutable snapshot of one capsule. Start and End are the segment ends, Radius is half the
    /// width, and Offset and SegmentLength hold the clamped values CreateCapsule used.
    /// </summary>
    public readonly struct CapsuleFootprint
    {
        public CapsuleFootprint(
            Vector2 start,
            Vector2 end,
            Vector2 center,
            Vector2 direction,
            float offset,
            float radius,
            float segmentLength,
            float totalLength,
            float yaw,
            float lateralOffset = 0f)
        {
            Start = start;
            End = end;
            Center = center;
            Direction = direction;
            Offset = offset;
            Radius = radius;
            SegmentLength = segmentLength;
            TotalLength = totalLength;
            Yaw = yaw;
            LateralOffset = lateralOffset;
        }

        public Vector2 Start { get; }

        public Vector2 End { get; }

        public Vector2 Center { get; }

        public Vector2 Direction { get; }

        public float Offset { get; }

        public float Radius { get; }

        public float SegmentLength { get; }

        public float TotalLength { get; }

        public float Yaw { get; }

        public float LateralOffset { get; }
    }
}
