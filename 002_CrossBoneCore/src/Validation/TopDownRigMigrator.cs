using CrossBone.Core.Math;
using CrossBone.Core.Models;

namespace CrossBone.Core.Validation;

/// <summary>
/// Brings older projects to <see cref="CrossBoneProject.CurrentFormatVersion"/>. Format 1 (the
/// top-down rigs) stores stance Euler angles in the legacy ZYX order; they are rewritten in XYZ
/// order for the same rotations. Current projects are left alone; clips are never added or removed.
/// </summary>
public static class TopDownRigMigrator
{
    public static void MigrateInPlace(CrossBoneProject project)
    {
        if (project.FormatVersion >= CrossBoneProject.CurrentFormatVersion)
            return;

        foreach (var stance in (project.Stances ?? new()).Values)
        {
            foreach (var rotation in (stance?.D3 ?? new()).Values)
            {
                var (x, y, z) = Quaternion.FromEulerZyx(rotation.X, rotation.Y, rotation.Z).ToEulerXyz();
                (rotation.X, rotation.Y, rotation.Z) = (x, y, z);
            }
        }
        project.FormatVersion = CrossBoneProject.CurrentFormatVersion;
    }
}
