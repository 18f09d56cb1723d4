using CrossBone.Core.Models;
using CrossBone.Core.Validation;

namespace CrossBone.Core.AnimationContracts;

/// <summary>
/// What a game asks of a rig project: the bones and clips it will look up by name.
/// JSON: { "contractVersion": 1, "assetKey": "humanoid", "targetRigId": "humanoid",
/// "requiredBones": [...], "requiredClips": [...] }.
/// </summary>
public sealed class AnimationRigContract
{
    public int ContractVersion { get; set; }
    public string AssetKey { get; set; } = string.Empty;
    public string TargetRigId { get; set; } = string.Empty;
    public List<string> RequiredBones { get; set; } = [];
    public List<string> RequiredClips { get; set; } = [];
}

/// <summary>One way a project falls short of a contract; <see cref="Path"/> is a JSON path into the project.</summary>
public sealed record AnimationContractIssue(string Code, string Path, string Message);

public sealed class AnimationContractValidation
{
    public List<AnimationContractIssue> Issues { get; } = [];
    public bool IsValid => Issues.Count == 0;
}

public static class AnimationRigContractValidator
{
    /// <summary>
    /// Every required bone must be in the bone table (case ignored) and every required clip must
    /// resolve to a clip with at least one phase.
    /// </summary>
    public static AnimationContractValidation Validate(CrossBoneProject project, AnimationRigContract contract)
    {
        var result = new AnimationContractValidation();
        var bones = new HashSet<string>((project.Bones ?? []).Select(b => b?.Name ?? string.Empty), StringComparer.OrdinalIgnoreCase);
        foreach (var bone in contract.RequiredBones ?? [])
        {
            if (!bones.Contains(bone))
                result.Issues.Add(new AnimationContractIssue("missing_bone", "$.bones", $"Required bone '{bone}' is not in the rig."));
        }
        foreach (var clip in contract.RequiredClips ?? [])
        {
            if (!ProjectNameResolver.TryResolveClipName(project, clip, out var key))
                result.Issues.Add(new AnimationContractIssue("missing_clip", "$.clips", $"Required clip '{clip}' is not in the rig."));
            else if (project.Clips[key]?.Phases is not { Count: > 0 })
                result.Issues.Add(new AnimationContractIssue("empty_clip", $"$.clips.{key}.phases", $"Required clip '{key}' has no phases."));
        }
        return result;
    }
}
