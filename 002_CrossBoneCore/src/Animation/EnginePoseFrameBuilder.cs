using CrossBone.Core.Models;
using CrossBone.Core.Validation;

namespace CrossBone.Core.Animation;

/// <summary>Resolves what an engine draws on each bone.</summary>
public static class EnginePoseFrameBuilder
{
    /// <summary>
    /// The project's bone attachments, with the named stance's own attachments laid over them
    /// (a stance entry replaces the project entry of the same bone). Null or unknown stance: the
    /// project attachments alone.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, BoneAttachment>> ResolveBoneAssets(
        CrossBoneProject project, string? stanceName)
    {
        var result = new Dictionary<string, BoneAttachment>(project.Attachments ?? new());
        if (!string.IsNullOrEmpty(stanceName)
            && project.Stances is not null
            && ProjectNameResolver.TryResolveDictionaryKey(project.Stances, stanceName, out var key)
            && project.Stances[key].Attachments is { } overrides)
        {
            foreach (var (bone, attachment) in overrides)
                result[bone] = attachment;
        }
        return result;
    }
}
