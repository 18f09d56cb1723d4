using CrossBone.Core.Models;

namespace CrossBone.Core.Interop;

public sealed class RigImportOptions
{
    /// <summary>The rigged .glb/.gltf whose skeleton becomes the project's bones.</summary>
    public string RiggedGltfPath { get; set; } = string.Empty;
    public BoneMapConfig? Map { get; set; }
    /// <summary>Which clips to import; null imports every animation source and every animation in the rigged file.</summary>
    public ClipMapConfig? ClipMap { get; set; }
    /// <summary>Overrides the map's mode.</summary>
    public string? Mode { get; set; }
    public int? Fps { get; set; }
    /// <summary>"xyz" (current) or "legacy-zyx" (a format-1 project).</summary>
    public string? EulerOut { get; set; }
    /// <summary>Source units to metres.</summary>
    public float Scale { get; set; } = 1f;
    public string RestStanceName { get; set; } = "rest";
    public string IdleClipName { get; set; } = "idle";
    /// <summary>Move the rig so its lowest bone rests on y = 0.</summary>
    public bool AutoGround { get; set; } = true;
    public string OriginBoneName { get; set; } = "origin";
    public bool StripRootXZ { get; set; }
    public List<RigAnimationSource> Animations { get; set; } = [];
}

public sealed class RigImportResult
{
    public required CrossBoneProject Project { get; init; }
    public required RigImportReport Report { get; init; }
}

/// <summary>What an import did, for a person to read (or to serialize as JSON).</summary>
public sealed class RigImportReport
{
    public string RiggedModel { get; set; } = string.Empty;
    public string Mode { get; set; } = string.Empty;
    public string ForwardAxis { get; set; } = string.Empty;
    public float Scale { get; set; }
    public int Fps { get; set; }
    public string EulerOut { get; set; } = string.Empty;
    public int SourceJointCount { get; set; }
    public int BoneCount { get; set; }
    public GroundingReport? Grounding { get; set; }
    public bool StructuralClassifierUsed { get; set; }
    public List<string> Warnings { get; } = [];
    public List<string> DroppedSourceJoints { get; } = [];
    public List<string> UnmappedSourceJoints { get; } = [];
    public List<string> ClassifierNotes { get; } = [];
    public List<BoneMapReportEntry> BoneMap { get; } = [];
    public List<ClipImportReportEntry> Clips { get; } = [];
}

public sealed class BoneMapReportEntry
{
    public string Target { get; set; } = string.Empty;
    public string? Source { get; set; }
    public string? Parent { get; set; }
    public string Origin { get; set; } = string.Empty;
    public float[] Offset { get; set; } = [];
    public bool PositionDriven { get; set; }
}

public sealed class ClipImportReportEntry
{
    public string Name { get; set; } = string.Empty;
    public string? Source { get; set; }
    public string? AliasOf { get; set; }
    public bool Loop { get; set; }
    public float DurationSeconds { get; set; }
    public int SourceFrames { get; set; }
    public int StanceCount { get; set; }
    public float MaxRotationErrorDeg { get; set; }
    public float MaxPositionErrorM { get; set; }
    public bool WithinTolerance { get; set; }
    public bool StripRootXZ { get; set; }
    public bool HoldEnd { get; set; }
    public float TimeScale { get; set; } = 1f;
    public float LoopSeamRotationDeg { get; set; }
    public float LoopSeamPositionM { get; set; }
}

public sealed class GroundingReport
{
    /// <summary>The clip measured ("rest" when the idle clip is missing).</summary>
    public string MeasuredOn { get; set; } = string.Empty;
    /// <summary>The lowest bone height found, before any shift.</summary>
    public float LowestY { get; set; }
    public string? LowestBone { get; set; }
    /// <summary>The height added to the root bone's offset (0 when not applied).</summary>
    public float AppliedShiftY { get; set; }
}
