namespace CombatCore.Geometry;

/// <summary>
/// Footprint a melee swing is hit-tested with (see MeleeGeometry.Hits).
/// </summary>
public enum MeleeShapeKind : byte
{
    Capsule = 0,
    Radial = 1,
    Trapezoid = 2,
    Wedge = 3,
}
