using CrossBone.Core.Animation;
using CrossBone.Core.Models;

namespace CrossBone.Core.Serialization;

/// <summary>Samples every clip of a project through AnimController into a <see cref="BakedDocument"/>.</summary>
public static class ProjectBaker
{
    public static BakedDocument Bake(CrossBoneProject project, int fps = 30)
    {
        if (fps <= 0)
            throw new ArgumentOutOfRangeException(nameof(fps), "fps must be positive.");
        var baked = new BakedDocument { Fps = fps };
        baked.Bones.AddRange(SkeletonBuilder.BuildFromProject(project).Bones.Select(b => b.Name));

        foreach (var name in project.Clips.Keys.ToList())
        {
            var data = project.Clips[name];
            var clip = AnimClipCompiler.Compile(name, project);
            float duration = data.TotalDur > 0f ? data.TotalDur : 1f;
            var skeleton = SkeletonBuilder.BuildFromProject(project);
            var controller = new AnimController(skeleton);
            controller.Play(clip, duration);
            // A loop is sampled on its second cycle, so frame 0 already sits on the closed cycle.
            if (clip.Loop)
                Advance(controller, duration);

            var bakedClip = new BakedClip { Name = name, Loop = clip.Loop, Duration = duration, Events = data.Events };
            int frames = (int)MathF.Ceiling(duration * fps - 1e-4f) + 1;
            for (int f = 0; f < frames; f++)
            {
                float seconds = MathF.Min(f / (float)fps, duration);
                if (f > 0)
                    Advance(controller, seconds - bakedClip.Frames[^1].Seconds);
                var frame = new BakedFrame { Seconds = seconds };
                foreach (var bone in skeleton.Bones)
                {
                    var (p, q) = (bone.LocalPosition, bone.LocalRotation);
                    frame.Local[bone.Name] = [p.X, p.Y, p.Z, q.X, q.Y, q.Z, q.W];
                }
                bakedClip.Frames.Add(frame);
            }
            baked.Clips.Add(bakedClip);
        }
        return baked;
    }

    private static void Advance(AnimController controller, float seconds)
    {
        // AnimController drops catch-up beyond 0.1 s per update, so long spans go in short steps.
        for (float left = seconds; left > 1e-6f; left -= 0.05f)
            controller.Update(MathF.Min(left, 0.05f));
    }
}
