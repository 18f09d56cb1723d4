using CrossBone.Core.Math;
using CrossBone.Core.Models;

namespace CrossBone.Core.Interop;

/// <summary>Writes a current (XYZ Euler) project as format 1, whose stances use the legacy ZYX order.</summary>
public static class LegacyEulerCompat
{
    public static void ConvertProjectCurrentToLegacy(CrossBoneProject project)
    {
        if (project.FormatVersion < CrossBoneProject.CurrentFormatVersion)
            return;
        foreach (var stance in project.Stances.Values)
        {
            foreach (var rotation in stance.D3.Values)
            {
                var (x, y, z) = Quaternion.FromEulerXyz(rotation.X, rotation.Y, rotation.Z).ToEulerZyx();
                (rotation.X, rotation.Y, rotation.Z) = (x, y, z);
            }
        }
        project.FormatVersion = 1;
    }
}
