/*
 * Turns a named clip from a project into a runtime AnimClip and checks clip data for authoring
 * problems. The project overload runs the migration and side-canonicalization passes on the
 * project and resolves the clip name. It then hands the clip data and the stance table to the data
 * overload. That overload builds one AnimPhase per phase, each holding a per-bone pose taken from
 * the stance's D3 entries, an easing function and the resolved stance name. ValidateClip works on
 * its own and returns readable issue strings instead of throwing.
 */
using CrossBone.Core.Math;
using CrossBone.Core.Models;
using CrossBone.Core.Validation;

namespace CrossBone.Core.Animation;

/// <summary>
/// Compiles serialized ClipData from project JSON into runtime AnimClip objects.
/// Resolves stance names, looks up easing functions, and builds bone target dictionaries.
///
/// Bone targets are BoneRotation3D: each bone has an object-local rotation and an
/// optional pelvis-local position override (escape hatch for non-transform-rig bones).
/// Pure-translation rig bones do NOT use the position override — their motion is
/// derived by ResolveTargetLocalPosition from the bone rotation + parent chain.
/// </summary>
public static class AnimClipCompiler
{
    public static AnimClip Compile(string clipName, CrossBoneProject project)
    {
        TopDownRigMigrator.MigrateInPlace(project);
        OrientationCanonicalizer.CanonicalizeModelRelativeSides(project);

        // If the resolver finds a canonical match, that key is used; otherwise the name is tried
        // exactly as given.
        string resolvedClipName = ProjectNameResolver.TryResolveClipName(project, clipName, out string canonicalClipName)
            ? canonicalClipName
            : clipName;

        if (!project.Clips.TryGetValue(resolvedClipName, out ClipData? data))
        {
            // Lists the available keys for the error message; an empty clip table shows "(none)".
            string knownClips = project.Clips.Keys.Count == 0
                ? "(none)"
                : string.Join(", ", project.Clips.Keys);
            // The message quotes the name as the caller passed it, not the resolved one.
            throw new KeyNotFoundException(
                $"Clip '{clipName}' was not found in the project. Available clips: {knownClips}.");
        }

        // Only the project's stance table is passed on, so the data overload can also be called
        // directly without the migration passes.
        return Compile(resolvedClipName, data, project.Stances);
    }

    /// <summary>
    /// Compile using our exact field names: Loop, Phases[] (Stance, Fraction, Ease).
    /// </summary>
    public static AnimClip Compile(string clipName, ClipData clipData,
        Dictionary<string, StanceData> stances)
    {
        var clip = new AnimClip
        {
            Name = clipName,
            Loop = clipData.Loop,
        };

        foreach (var phaseData in clipData.Phases)
        {
            // A fresh pose per phase; if the stance cannot be found, the phase is still added with
            // an empty pose and so targets no bones.
            var pose = new Dictionary<string, BoneTarget>();

            string resolvedStanceName = ProjectNameResolver.TryResolveDictionaryKey(
                    stances,
                    phaseData.Stance,
                    out var canonicalStanceName)
                ? canonicalStanceName
                : phaseData.Stance;

            if (stances.TryGetValue(resolvedStanceName, out StanceData? stanceData))
            {
                foreach (var (boneName, rot) in stanceData.D3)
                {
                    // Each D3 entry becomes one bone target carrying both the rotation and the
                    // optional position from the stored rotation data.
                    pose[boneName] = new BoneTarget(rot.ToQuaternion(), rot.ToPosition());
                }
            }

            var ease = Easing.Get(phaseData.Ease);

            // The fraction is passed unchanged, so fractions that do not sum to 1 reach the
            // runtime as they are.
            clip.Phases.Add(new AnimPhase(pose, phaseData.Fraction, ease, resolvedStanceName));
        }

        return clip;
    }

    /// <summary>
    /// Validate a clip: check stance references, fraction sum, bone consistency.
    /// Returns empty list if valid.
    /// </summary>
    public static List<string> ValidateClip(string clipName, ClipData clip,
        Dictionary<string, StanceData> stances)
    {
        var issues = new List<string>();

        if (clip.TotalDur <= 0f)
            issues.Add($"Clip '{clipName}': TotalDur must be positive (got {clip.TotalDur}).");

        // Returns early because the stance and fraction checks below need at least one phase.
        if (clip.Phases == null || clip.Phases.Count == 0)
        {
            issues.Add($"Clip '{clipName}': has no phases.");
            return issues;
        }

        // Distinct keeps first-appearance order, so each stance is reported and compared once, and
        // the reference stance is the first resolvable one in phase order.
        var referencedStanceNames = clip.Phases
            .Select(p => p.Stance)
            .Distinct()
            .ToList();

        foreach (string stanceName in referencedStanceNames)
        {
            // Missing stances are reported here; the bone comparison below skips them.
            if (!ProjectNameResolver.TryResolveDictionaryKey(stances, stanceName, out _))
                issues.Add($"Clip '{clipName}': references missing stance '{stanceName}'.");
        }

        HashSet<string>? referenceBoneSet = null;
        string? referenceStanceName = null;

        foreach (string stanceName in referencedStanceNames)
        {
            string resolvedStanceName = ProjectNameResolver.TryResolveDictionaryKey(
                    stances,
                    stanceName,
                    out var canonicalStanceName)
                ? canonicalStanceName
                : stanceName;

            if (!stances.TryGetValue(resolvedStanceName, out var stance))
                continue;

            var stanceBoneSet = new HashSet<string>(stance.D3.Keys);
            // Every later stance is compared against this first one, not pairwise; for example
            // reference {a, b} against {b, c} reports a as missing and c as extra.
            if (referenceBoneSet == null)
            {
                referenceBoneSet = stanceBoneSet;
                // Messages use the stance name as written in the phase, not the resolved key.
                referenceStanceName = stanceName;
                continue;
            }

            var missingBones = referenceBoneSet.Except(stanceBoneSet).ToList();
            var extraBones = stanceBoneSet.Except(referenceBoneSet).ToList();
            if (missingBones.Count > 0)
                issues.Add($"Stance '{stanceName}' is missing bones present in '{referenceStanceName}': {string.Join(", ", missingBones)}.");
            if (extraBones.Count > 0)
                issues.Add($"Stance '{stanceName}' has extra bones not in '{referenceStanceName}': {string.Join(", ", extraBones)}.");
        }

        float totalFraction = clip.Phases.Sum(p => p.Fraction);
        // For example, 0.5 + 0.4995 passes (off by 0.0005), while 0.5 + 0.4 reports 0.9000.
        if (System.Math.Abs(totalFraction - 1f) > 0.001f)
            issues.Add($"Clip '{clipName}': phase fractions sum to {totalFraction:F4} (expected 1.0). Run through ProjectImportAnalyzer to normalize.");

        return issues;
    }
}
