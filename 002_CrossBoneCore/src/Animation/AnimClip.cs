using CrossBone.Core.Math;

namespace CrossBone.Core.Animation;

/// <summary>A compiled clip: phases in play order (see AnimClipCompiler).</summary>
public sealed class AnimClip
{
    public string Name { get; init; } = string.Empty;
    public bool Loop { get; init; }
    public List<AnimPhase> Phases { get; } = [];
}

/// <summary>A bone's target in a phase: rotation and optional position (added to the bone offset).</summary>
public sealed class BoneTarget
{
    public Quaternion Rotation { get; }
    public Vec3? Position { get; }

    public BoneTarget(Quaternion rotation, Vec3? position)
    {
        Rotation = rotation;
        Position = position;
    }
}

/// <summary>A snapshot of the controller's playback, rebuilt on every update.</summary>
public sealed class ResolvedPlaybackState
{
    public bool Playing { get; init; }
    public string? ClipName { get; init; }
    public float Duration { get; init; }
    public bool Loop { get; init; }
    public int PhaseIndex { get; init; }
    public int PhaseCount { get; init; }
    public float PhaseProgress { get; init; }
    public float NormalizedClipTime { get; init; }
    public string? ActiveTargetStance { get; init; }
    public bool IsCrossfading { get; init; }
    public float CrossfadeProgress { get; init; }
    public string? CrossfadeFromStance { get; init; }
    public string? CrossfadeToStance { get; init; }
    /// <summary>Events fired during the last update only.</summary>
    public string[] FiredEvents { get; init; } = [];
}
