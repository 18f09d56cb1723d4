namespace TheChallenger.Game.Animation;

/// <summary>Everything <see cref="RigPartPlacement.Place"/> needs to place one part on its bone.</summary>
public readonly record struct RigPartInput
{
    public float PixelsPerRigMetre { get; init; }
    public float BoneX { get; init; }
    public float BoneY { get; init; }
    public float QuatX { get; init; }
    public float QuatY { get; init; }
    public float QuatZ { get; init; }
    public float QuatW { get; init; }
    public bool HasAim { get; init; }
    public float AimX { get; init; }
    public float AimY { get; init; }
    /// <summary>Screen pixels per art pixel.</summary>
    public float ArtScale { get; init; }
    public float PartScale { get; init; }
    public bool FitToBone { get; init; }
    /// <summary>Length of the painted part along its heading, in art pixels.</summary>
    public float PaintedLength { get; init; }
    public float ScaleX { get; init; }
    public float ScaleY { get; init; }
    public float FacingDegrees { get; init; }
    public bool Mirror { get; init; }
    public float OffsetAlong { get; init; }
    public float OffsetAcross { get; init; }
    public float RotationDegrees { get; init; }
}
