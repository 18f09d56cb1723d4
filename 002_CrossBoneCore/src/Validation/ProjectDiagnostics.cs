using CrossBone.Core.Animation;
using CrossBone.Core.Models;

namespace CrossBone.Core.Validation;

/// <summary>Lists a project's problems as readable lines; an empty list means none were found.</summary>
public static class ProjectDiagnostics
{
    public static IEnumerable<string> Validate(CrossBoneProject project)
    {
        var issues = new List<string>();
        // Null bone entries are dropped without an issue.
        var bones = (project.Bones ?? []).Where(b => b is not null).ToList();
        var byName = new Dictionary<string, BoneDefinition>();
        foreach (var bone in bones)
        {
            // Only the first bone of a duplicated name enters byName, so the parent checks see
            // just that one.
            if (string.IsNullOrWhiteSpace(bone.Name))
                issues.Add("A bone has no name.");
            else if (!byName.TryAdd(bone.Name, bone))
                issues.Add($"Bone '{bone.Name}' is defined more than once.");
            // Runs for unnamed and duplicate bones too, so one bone can add several issues.
            if (bone.Offset is not { Length: 3 })
                issues.Add($"Bone '{bone.Name}': offset must hold 3 numbers.");
        }

        foreach (var bone in byName.Values)
        {
            if (bone.Parent is null)
                continue;
            if (!byName.ContainsKey(bone.Parent))
            {
                issues.Add($"Bone '{bone.Name}': parent '{bone.Parent}' is not a bone.");
                continue;
            }
            // Walk up at most bone-count steps; coming back to the bone means a cycle.
            string? current = bone.Parent;
            // The step cap also ends cycles that skip this bone, such as A → B → C → B when
            // checking A.
            for (int step = 0; current is not null && step < byName.Count; step++)
            {
                if (current == bone.Name)
                {
                    issues.Add($"Bone '{bone.Name}' is its own ancestor (parent cycle).");
                    break;
                }
                current = byName.TryGetValue(current, out var parent) ? parent.Parent : null;
            }
        }

        var stances = project.Stances ?? new();
        foreach (var (clipName, clip) in project.Clips ?? new())
            issues.AddRange(AnimClipCompiler.ValidateClip(clipName, clip, stances));

        return issues;
    }
}
