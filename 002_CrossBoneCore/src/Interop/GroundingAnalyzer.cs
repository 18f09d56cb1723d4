using CrossBone.Core.Animation;
using CrossBone.Core.Models;
using CrossBone.Core.Validation;

namespace CrossBone.Core.Interop;

/// <summary>Finds how far the rig floats above (or sinks below) y = 0 and, if asked, moves it onto the ground.</summary>
public static class GroundingAnalyzer
{
    private const float ToleranceM = 0.001f;
    private const int Samples = 24;

    /// <summary>
    /// Measures the lowest bone (the origin aside) over the idle clip, or the rest pose when there
    /// is no idle clip. With <paramref name="autoGround"/> the root bone's offset is raised by the
    /// gap; otherwise a gap over 1 mm is a warning.
    /// </summary>
    public static GroundingReport AnalyzeAndGround(CrossBoneProject project, string? idleClipName, string rootBoneName,
        bool autoGround, List<string> warnings, string originBoneName)
    {
        var skeleton = SkeletonBuilder.BuildFromProject(project);
        var report = new GroundingReport { MeasuredOn = "rest", LowestY = float.PositiveInfinity };
        void Measure()
        {
            foreach (var bone in skeleton.GetWorldPose())
            {
                if (string.Equals(bone.Name, originBoneName, StringComparison.OrdinalIgnoreCase) || bone.WorldPosition.Y >= report.LowestY)
                    continue;
                report.LowestY = bone.WorldPosition.Y;
                report.LowestBone = bone.Name;
            }
        }

        if (ProjectNameResolver.TryResolveClipName(project, idleClipName, out var idle))
        {
            report.MeasuredOn = idle;
            float duration = project.Clips[idle].TotalDur > 0f ? project.Clips[idle].TotalDur : 1f;
            var controller = new AnimController(skeleton);
            controller.Play(AnimClipCompiler.Compile(idle, project), duration);
            for (int i = 0; i < Samples && controller.Playing; i++)
            {
                controller.Update(duration / Samples);
                Measure();
            }
        }
        else
        {
            Measure();
        }

        if (report.LowestBone is null)
        {
            report.LowestY = 0f;
            return report;
        }
        if (MathF.Abs(report.LowestY) <= ToleranceM)
            return report;

        var root = project.Bones.FirstOrDefault(b => string.Equals(b.Name, rootBoneName, StringComparison.OrdinalIgnoreCase));
        if (!autoGround || root is null)
        {
            warnings.Add($"The rig's lowest bone '{report.LowestBone}' sits at y = {report.LowestY * 1000f:F0} mm on '{report.MeasuredOn}'" +
                (root is null ? $"; root bone '{rootBoneName}' not found, not grounded." : "; autoGround is off."));
            return report;
        }
        report.AppliedShiftY = -report.LowestY;
        root.Offset[1] += report.AppliedShiftY;
        return report;
    }
}
