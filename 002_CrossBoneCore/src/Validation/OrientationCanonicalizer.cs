using System.Text.RegularExpressions;
using CrossBone.Core.Models;

namespace CrossBone.Core.Validation;

/// <summary>
/// Model-relative sides (the rig's own left/right) may be spelled "l_hand", "hand_L", "Left Hand",
/// "hand.l" and so on. Stance and attachment keys that name a bone in another spelling are renamed
/// to the bone table's spelling. Idempotent; clips are never added or removed.
/// </summary>
public static class OrientationCanonicalizer
{
    private static readonly Regex SideToken = new(
        @"(^|[_\.\s-])(?i:l|left|r|right)($|[_\.\s-])|^(?i:left|right)(?=[A-Z])|(?<=[a-z])(Left|Right|L|R)$",
        RegexOptions.CultureInvariant);

    public static void CanonicalizeModelRelativeSides(CrossBoneProject project)
    {
        var byKey = new Dictionary<string, string>();
        foreach (var bone in project.Bones ?? [])
        {
            if (bone?.Name is not null)
                byKey.TryAdd(SideKey(bone.Name), bone.Name);
        }
        if (byKey.Count == 0)
            return;

        var boneNames = new HashSet<string>(byKey.Values);
        foreach (var stance in (project.Stances ?? new()).Values)
        {
            if (stance?.D3 is not null)
                Rename(stance.D3, boneNames, byKey);
            if (stance?.Attachments is not null)
                Rename(stance.Attachments, boneNames, byKey);
        }
        if (project.Attachments is not null)
            Rename(project.Attachments, boneNames, byKey);
    }

    private static void Rename<T>(Dictionary<string, T> map, HashSet<string> boneNames, Dictionary<string, string> byKey)
    {
        foreach (var key in map.Keys.ToList())
        {
            if (boneNames.Contains(key) || !byKey.TryGetValue(SideKey(key), out var canonical) || map.ContainsKey(canonical))
                continue;
            map[canonical] = map[key];
            map.Remove(key);
        }
    }

    /// <summary>"l_hand", "Hand.L" and "LeftHand" all give "l:hand".</summary>
    internal static string SideKey(string name)
    {
        string side = "";
        var match = SideToken.Match(name);
        if (match.Success)
        {
            side = match.Value.Trim('_', '.', ' ', '-').StartsWith("l", StringComparison.OrdinalIgnoreCase) ? "l:" : "r:";
            name = name.Remove(match.Index, match.Length);
        }
        return side + new string(name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
    }
}
