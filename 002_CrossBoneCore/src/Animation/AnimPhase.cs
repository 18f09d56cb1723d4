using CrossBone.Core.Math;

namespace CrossBone.Core.Animation;

/// <summary>
/// Runtime representation of one phase in an animation clip.
/// </summary>
public sealed class AnimPhase
{
    /// <summary>
    /// Target pose for this phase, keyed by bone name.
    /// Supports partial poses; missing bones remain unchanged.
    /// </summary>
    public IReadOnlyDictionary<string, BoneTarget> Pose { get; }

    /// <summary>
    /// Normalized duration of this phase within the clip.
    /// Phase durations should sum to 1.0 across an AnimClip.
    /// </summary>
    public float Fraction { get; }

    /// <summary>
    /// Interpolation curve from phase start to phase end.
    /// </summary>
    public Func<float, float> Ease { get; }

    /// <summary>
    /// Optional source/target stance name referenced by this phase.
    /// Useful for editor UX and debugging.
    /// </summary>
    public string? TargetStanceName { get; }

    /// <summary>
    /// The pose dictionary is stored as passed, not copied. Fraction is not checked here;
    /// AnimController skips phases shorter than 1 ms.
    /// </summary>
    public AnimPhase(
        IReadOnlyDictionary<string, BoneTarget> pose,
        float fraction,
        Func<float, float> ease,
        string? targetStanceName = null)
    {
        Pose = pose;
        Fraction = fraction;
        Ease = ease;
        TargetStanceName = targetStanceName;
    }
}
