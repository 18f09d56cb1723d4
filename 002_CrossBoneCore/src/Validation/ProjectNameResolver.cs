using CrossBone.Core.Models;

namespace CrossBone.Core.Validation;

/// <summary>Finds project keys by name: an exact match first, then one ignoring case.</summary>
public static class ProjectNameResolver
{
    public static bool TryResolveClipName(CrossBoneProject project, string? name, out string resolved) =>
        TryResolveDictionaryKey(project.Clips ?? new(), name, out resolved);

    public static bool TryResolveDictionaryKey<T>(IReadOnlyDictionary<string, T> dictionary, string? name, out string resolved)
    {
        resolved = string.Empty;
        // A null dictionary is tolerated; resolved stays empty on every false return.
        if (name is null || dictionary is null)
            return false;
        if (dictionary.ContainsKey(name))
        {
            resolved = name;
            return true;
        }
        // If several keys differ only by case, the first in enumeration order wins.
        foreach (var key in dictionary.Keys)
        {
            if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase))
            {
                resolved = key;
                return true;
            }
        }
        return false;
    }
}
