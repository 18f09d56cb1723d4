using CrossBone.Core.Math;

namespace CrossBone.Core.Interop;

/// <summary>How a source skeleton's joints become CrossBone bones (see RigImporter).</summary>
public sealed class BoneMapConfig
{
    /// <summary>Only "collapse" exists: unmapped joints between mapped ones are skipped.</summary>
    public string? Mode { get; set; }

    /// <summary>
    /// Which way the Y-up source model faces: "+z" (the glTF convention), "-z", "+x" or "-x".
    /// The fix turns it about Y to face +x, the rig's forward (GltfExporter files face +x).
    /// </summary>
    public string ForwardAxis { get; set; } = "+z";

    /// <summary>Target bone name → source joint name (or path).</summary>
    public Dictionary<string, string> ByName { get; set; } = new();

    /// <summary>Position-only bones (feet, knees) that follow a source joint.</summary>
    public Dictionary<string, LegPositionBone> LegPositionBones { get; set; } = new();

    /// <summary>Bones with no source joint, e.g. a weapon grip, placed at a fixed offset.</summary>
    public Dictionary<string, SynthesizedBone?> Synthesize { get; set; } = new();

    /// <summary>Source joints never used as bones or parents.</summary>
    public List<string> Drop { get; set; } = [];

    public StructuralSettings Structural { get; set; } = new();

    public Quaternion ForwardFix() => (ForwardAxis ?? "+z").Trim().ToLowerInvariant() switch
    {
        "+z" or "z" => Quaternion.FromAxisAngle(0, 1, 0, 90f),
        "-z" => Quaternion.FromAxisAngle(0, 1, 0, -90f),
        "+x" or "x" => Quaternion.Identity,
        "-x" => Quaternion.FromAxisAngle(0, 1, 0, 180f),
        _ => throw new InvalidDataException($"Unknown forwardAxis '{ForwardAxis}'. Expected +z|-z|+x|-x."),
    };

    public bool IsDropped(string name) =>
        Drop.Any(d => string.Equals(d, name, StringComparison.OrdinalIgnoreCase));
}

public sealed class LegPositionBone
{
    public string SourceJoint { get; set; } = string.Empty;
    /// <summary>Target parent; null hangs the bone from the root bone.</summary>
    public string? Parent { get; set; }
}

public sealed class SynthesizedBone
{
    /// <summary>Target parent; null or empty hangs the bone from the origin.</summary>
    public string? Parent { get; set; }

    /// <summary>Offset from the parent in rig space: [x, y, z], missing values are 0.</summary>
    public float[]? Offset { get; set; }

    public (float X, float Y, float Z) Resolve()
    {
        float At(int i) => Offset is not null && i < Offset.Length ? Offset[i] : 0f;
        return (At(0), At(1), At(2));
    }
}

public sealed class StructuralSettings
{
    /// <summary>Let StructuralClassifier map a humanoid by its shape where ByName leaves gaps.</summary>
    public bool Enabled { get; set; }
}

/// <summary>Where a target bone came from.</summary>
public enum BoneMapOrigin
{
    ByName,
    LegMap,
    Classifier,
    Synthesized,
}

public sealed class ClipMapConfig
{
    public int? Fps { get; set; }
    public ClipReductionSettings Reduction { get; set; } = new();
    /// <summary>Clip name in the project → where it comes from.</summary>
    public Dictionary<string, ClipMapEntry> Clips { get; set; } = new();
}

public sealed class ClipMapEntry
{
    /// <summary>The source animation: an animation source's preset or an animation name in the rigged file ("preset:" prefix allowed).</summary>
    public string? From { get; set; }

    /// <summary>Another clip of the map this one copies.</summary>
    public string? Alias { get; set; }

    public string PresetId => RigImporter.StripPresetPrefix(From);

    public bool Optional { get; set; }
    public bool Loop { get; set; }
    /// <summary>Hold the final pose at the end of a one-shot.</summary>
    public bool HoldEnd { get; set; }
    public float TimeScale { get; set; } = 1f;
    public bool StripRootXZ { get; set; }
}

public sealed class ClipReductionSettings
{
    public int MaxStancesPerClip { get; set; } = 12;
    public float RotationToleranceDeg { get; set; } = 2f;
    public float PositionToleranceM { get; set; } = 0.01f;
}

/// <summary>A separate animation file for a preset (only its first animation is used).</summary>
public sealed class RigAnimationSource
{
    public string Preset { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
}
