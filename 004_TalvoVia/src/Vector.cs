using SFML.System;

namespace TalvoVia;

/// <summary>
/// Vector helpers over SFML <see cref="Vector2f"/>, with angles expressed
/// in degrees and vectors in <c>float</c> precision.
/// </summary>
public static class Vector
{
    /// <summary>A vector with both components zero.</summary>
    public static Vector2f Zero { get; } = new Vector2f(0, 0);

    /// <summary>The cardinal up direction, in screen coordinates.</summary>
    public static Vector2f Up { get; } = new Vector2f(0, -1);

    /// <summary>The cardinal down direction.</summary>
    public static Vector2f Down { get; } = new Vector2f(0, 1);

    /// <summary>The cardinal left direction.</summary>
    public static Vector2f Left { get; } = new Vector2f(-1, 0);

    /// <summary>The cardinal right direction.</summary>
    public static Vector2f Right { get; } = new Vector2f(1, 0);

    /// <summary>
    /// Creates a vector from components.
    /// </summary>
    /// <param name="x">X component.</param>
    /// <param name="y">Y component.</param>
    /// <returns>A new vector.</returns>
    public static Vector2f Create(float x, float y) => new Vector2f(x, y);

    /// <summary>
    /// Creates a vector from polar coordinates.
    /// </summary>
    /// <param name="length">Magnitude.</param>
    /// <param name="angleDegrees">Angle, in degrees.</param>
    /// <returns>A new vector.</returns>
    public static Vector2f Create(float length, double angleDegrees)
    {
        // Takes degrees and converts to radians, with math in double and components narrowed to
        // float.
        double radians = Global.ToRad(angleDegrees);
        return new Vector2f(
            (float)(length * Math.Cos(radians)), (float)(length * Math.Sin(radians)));
    }

    /// <summary>
    /// Angle of a vector, in degrees.
    /// </summary>
    /// <param name="vector">Source vector.</param>
    /// <returns>The angle, in degrees, within negative 180 to 180.</returns>
    public static double GetDirection(Vector2f vector) =>
        Global.ToDegrees(Math.Atan2(vector.Y, vector.X));

    /// <summary>
    /// Magnitude of a vector.
    /// </summary>
    /// <param name="vector">Source vector.</param>
    /// <returns>The length.</returns>
    public static float Length(Vector2f vector) =>
        MathF.Sqrt(vector.X * vector.X + vector.Y * vector.Y);

    /// <summary>
    /// Squared magnitude, for comparisons that avoid a square root.
    /// </summary>
    /// <param name="vector">Source vector.</param>
    /// <returns>The squared length.</returns>
    public static float LengthSquared(Vector2f vector) => vector.X * vector.X + vector.Y * vector.Y;

    /// <summary>
    /// Unit-length copy of a vector.
    /// </summary>
    /// <param name="vector">Source vector.</param>
    /// <returns>A normalized vector, or zero for a zero vector.</returns>
    public static Vector2f Normalized(Vector2f vector)
    {
        float length = Length(vector);
        // Below the threshold, the zero vector is returned instead of dividing by a tiny length,
        // so callers get zero, not NaN or infinity.
        return length > 0.00001f ? vector / length : Zero;
    }

    /// <summary>
    /// Distance between two points.
    /// </summary>
    /// <param name="a">First point.</param>
    /// <param name="b">Second point.</param>
    /// <returns>The Euclidean distance.</returns>
    public static float Distance(Vector2f a, Vector2f b) => Length(b - a);

    /// <summary>
    /// Squared distance between two points.
    /// </summary>
    /// <param name="a">First point.</param>
    /// <param name="b">Second point.</param>
    /// <returns>The squared distance.</returns>
    public static float DistanceSquared(Vector2f a, Vector2f b) => LengthSquared(b - a);

    /// <summary>
    /// Dot product of two vectors.
    /// </summary>
    /// <param name="a">First vector.</param>
    /// <param name="b">Second vector.</param>
    /// <returns>The dot product.</returns>
    public static float Dot(Vector2f a, Vector2f b) => a.X * b.X + a.Y * b.Y;

    /// <summary>
    /// Interpolates between two vectors.
    /// </summary>
    /// <param name="a">Start vector.</param>
    /// <param name="b">End vector.</param>
    /// <param name="t">Interpolation amount, 0 to 1.</param>
    /// <returns>The interpolated vector.</returns>
    public static Vector2f Lerp(Vector2f a, Vector2f b, float t) => a + (b - a) * t;
}
