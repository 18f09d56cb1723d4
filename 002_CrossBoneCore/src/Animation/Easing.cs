/*
 * Looks up easing curves by name in one static table built once, each mapping a phase's progress t
 * to an eased value.
 */
namespace CrossBone.Core.Animation;

/// <summary>Named easing curves for phases. Unknown or missing names are linear.</summary>
public static class Easing
{
    /// <summary>
    /// The easeInOut curve joins two parabolas at t = 0.5, so t = 0.25 gives 0.125 and t = 0.75
    /// gives 0.875.
    /// </summary>
    private static readonly Dictionary<string, Func<float, float>> Curves = new(StringComparer.OrdinalIgnoreCase)
    {
        ["linear"] = t => t,
        ["easeIn"] = t => t * t,
        ["easeOut"] = t => t * (2f - t),
        ["easeInOut"] = t => t < 0.5f ? 2f * t * t : 1f - 2f * (1f - t) * (1f - t),
    };

    /// <summary>
    /// The name is trimmed and case is ignored, so " EaseOut " finds easeOut, which gives 0.75 at t
    /// = 0.5.
    /// </summary>
    public static Func<float, float> Get(string? name) =>
        name is not null && Curves.TryGetValue(name.Trim(), out var curve) ? curve : Curves["linear"];
}
