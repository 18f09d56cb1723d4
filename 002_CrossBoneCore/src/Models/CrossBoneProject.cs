using CrossBone.Core.Math;

namespace CrossBone.Core.Models;

/// <summary>
/// A CrossBone rig project: the bone table, named stances (poses) and clips that step through
/// stances. This is also the project file's JSON shape (camelCase names, see CrossBoneJson).
/// Lengths are metres. Playback needs no particular axes; RigImporter writes x forward, y up.
/// </summary>
public sealed class CrossBoneProject
{
    /// <summary>The format written today. Older versions are brought up by TopDownRigMigrator.</summary>
    public const int CurrentFormatVersion = 2;

    public int FormatVersion { get; set; } = CurrentFormatVersion;

    /// <summary>Bones; a parent may be listed after its child.</summary>
    public List<BoneDefinition> Bones { get; set; } = [];

    public Dictionary<string, StanceData> Stances { get; set; } = new();

    public Dictionary<string, ClipData> Clips { get; set; } = new();

    /// <summary>Art attached to bones in every stance (bone name → attachment).</summary>
    public Dictionary<string, BoneAttachment> Attachments { get; set; } = new();
}

public sealed class BoneDefinition
{
    public string Name { get; set; } = string.Empty;

    /// <summary>Parent bone name; null for a root.</summary>
    public string? Parent { get; set; }

    /// <summary>Bind offset from the parent, in the parent's frame: [x, y, z].</summary>
    public float[] Offset { get; set; } = [0f, 0f, 0f];

    /// <summary>Draw order of the bone's art; higher draws later.</summary>
    public int RenderOrder { get; set; }
}

/// <summary>A named pose: per-bone rotations (and optional position overrides).</summary>
public sealed class StanceData
{
    public Dictionary<string, BoneRotation3D> D3 { get; set; } = new();

    /// <summary>Attachment overrides while this stance is the active target (bone name → attachment).</summary>
    public Dictionary<string, BoneAttachment>? Attachments { get; set; }
}

/// <summary>
/// A bone's parent-relative rotation as Euler degrees in XYZ order, plus an optional position
/// that is added to the bone's offset (the bone named "origin" takes it as given).
/// </summary>
public sealed class BoneRotation3D
{
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }

    /// <summary>Optional [x, y, z] position override; null for a rotation-only bone.</summary>
    public float[]? Position { get; set; }

    public Quaternion ToQuaternion() => Quaternion.FromEulerXyz(X, Y, Z);

    public Vec3? ToPosition() =>
        Position is { Length: >= 3 } p ? new Vec3(p[0], p[1], p[2]) : null;

    public static BoneRotation3D FromQuaternion(Quaternion rotation, Vec3? position = null)
    {
        var (x, y, z) = rotation.ToEulerXyz();
        return new BoneRotation3D
        {
            X = x,
            Y = y,
            Z = z,
            Position = position is { } p ? [p.X, p.Y, p.Z] : null,
        };
    }
}

public sealed class ClipData
{
    public bool Loop { get; set; }

    /// <summary>Authored length in seconds.</summary>
    public float TotalDur { get; set; } = 1f;

    public List<PhaseData> Phases { get; set; } = [];

    /// <summary>Event name → normalized clip time (0..1), e.g. "hit".</summary>
    public Dictionary<string, float>? Events { get; set; }

    public AttackPhaseMetadata? AttackPhases { get; set; }
}

/// <summary>One step of a clip: blend to <see cref="Stance"/> over <see cref="Fraction"/> of the clip.</summary>
public sealed class PhaseData
{
    public string Stance { get; set; } = string.Empty;
    public float Fraction { get; set; }
    public string Ease { get; set; } = "linear";
}

/// <summary>Authored attack timing; the three fractions are normalized to sum to 1.</summary>
public sealed class AttackPhaseMetadata
{
    public float WindupFraction { get; set; }
    public float StrikeFraction { get; set; }
    public float RecoveryFraction { get; set; }

    /// <summary>Normalized clip time of the hit; 0 (or out of range) means the end of the strike.</summary>
    public float HitFraction { get; set; }
}

/// <summary>Art bound to a bone: <see cref="AssetType"/> is "sprite-slot" or "equipment-slot".</summary>
public sealed class BoneAttachment
{
    public string AssetType { get; set; } = "sprite-slot";
    public string? AssetId { get; set; }
}
