using CrossBone.Core.Math;
using CrossBone.Core.Models;

namespace CrossBone.Core.Interop;

/// <summary>A clip sampled at every frame: per bone, parent-local rotations and position deltas from the offset.</summary>
public sealed class DenseClip
{
    public required string ClipName { get; init; }
    public bool Loop { get; init; }
    public int Fps { get; init; }
    public int FrameCount { get; init; }
    public List<DenseClipTrack> Tracks { get; init; } = [];
}

public sealed class DenseClipTrack
{
    public required string BoneName { get; init; }
    public required Quaternion[] Rotation { get; init; }
    /// <summary>Null for a rotation-only bone.</summary>
    public Vec3[]? PositionDelta { get; init; }
}

/// <summary>A dense clip cut down to a few key poses: stances plus the clip that steps through them.</summary>
public sealed class ReducedClip
{
    public required ClipData Clip { get; init; }
    public Dictionary<string, StanceData> Stances { get; } = new();
    /// <summary>Stance names in play order; the last is the final pose.</summary>
    public List<string> StanceNames { get; } = [];
    public float MaxRotationErrorDeg { get; init; }
    public float MaxPositionErrorM { get; init; }
    public bool WithinTolerance { get; init; }
}

public static class KeyframeReducer
{
    /// <summary>
    /// Keeps the first and last frame, then adds the worst-reproduced frame (linear blends between
    /// kept frames, as AnimController plays them) until every frame is within the tolerances or
    /// the stance budget is spent. Each kept frame after the first becomes one stance and phase.
    /// </summary>
    public static ReducedClip Reduce(List<BoneDefinition> bones, DenseClip dense, ClipReductionSettings settings)
    {
        int frames = dense.FrameCount;
        float rotTol = MathF.Max(settings.RotationToleranceDeg, 1e-4f);
        float posTol = MathF.Max(settings.PositionToleranceM, 1e-6f);
        int budget = System.Math.Max(1, settings.MaxStancesPerClip);
        var keys = new List<int> { 0, frames - 1 };

        while (true)
        {
            var (worst, score, _, _) = WorstFrame(dense, keys, rotTol, posTol);
            if (worst < 0 || score <= 1f || keys.Count - 1 >= budget)
                break;
            keys.Add(worst);
            keys.Sort();
        }
        var (_, _, maxRot, maxPos) = WorstFrame(dense, keys, rotTol, posTol);

        var order = bones.Select((b, i) => (b.Name, i)).GroupBy(p => p.Name).ToDictionary(g => g.Key, g => g.First().i);
        var tracks = dense.Tracks.OrderBy(t => order.TryGetValue(t.BoneName, out var i) ? i : int.MaxValue).ToList();
        var clip = new ClipData { Loop = dense.Loop, TotalDur = (frames - 1) / (float)dense.Fps };
        var reduced = new ReducedClip
        {
            Clip = clip,
            MaxRotationErrorDeg = maxRot,
            MaxPositionErrorM = maxPos,
            WithinTolerance = maxRot <= rotTol && maxPos <= posTol,
        };
        float used = 0f;
        for (int k = 1; k < keys.Count; k++)
        {
            string name = $"{dense.ClipName}_{k:00}";
            var stance = new StanceData();
            foreach (var track in tracks)
                stance.D3[track.BoneName] = BoneRotation3D.FromQuaternion(track.Rotation[keys[k]], track.PositionDelta?[keys[k]]);
            reduced.Stances[name] = stance;
            reduced.StanceNames.Add(name);
            float fraction = k == keys.Count - 1 ? 1f - used : (keys[k] - keys[k - 1]) / (float)(frames - 1);
            used += fraction;
            clip.Phases.Add(new PhaseData { Stance = name, Fraction = fraction, Ease = "linear" });
        }
        return reduced;
    }

    /// <summary>The angle between two rotations, 0..180 degrees.</summary>
    public static float AngleDegrees(Quaternion a, Quaternion b)
    {
        float dot = MathF.Min(1f, MathF.Abs(Quaternion.Dot(a.Normalized(), b.Normalized())));
        return 2f * MathF.Acos(dot) * 180f / MathF.PI;
    }

    private static (int Frame, float Score, float MaxRot, float MaxPos) WorstFrame(
        DenseClip dense, List<int> keys, float rotTol, float posTol)
    {
        int worst = -1;
        float worstScore = 0f, maxRot = 0f, maxPos = 0f;
        for (int k = 1; k < keys.Count; k++)
        {
            int a = keys[k - 1], b = keys[k];
            for (int f = a + 1; f < b; f++)
            {
                float t = (f - a) / (float)(b - a);
                float rot = 0f, pos = 0f;
                foreach (var track in dense.Tracks)
                {
                    rot = MathF.Max(rot, AngleDegrees(Quaternion.Slerp(track.Rotation[a], track.Rotation[b], t), track.Rotation[f]));
                    if (track.PositionDelta is { } p)
                        pos = MathF.Max(pos, (Vec3.Lerp(p[a], p[b], t) - p[f]).Length());
                }
                maxRot = MathF.Max(maxRot, rot);
                maxPos = MathF.Max(maxPos, pos);
                float score = MathF.Max(rot / rotTol, pos / posTol);
                if (score > worstScore)
                {
                    worstScore = score;
                    worst = f;
                }
            }
        }
        return (worst, worstScore, maxRot, maxPos);
    }
}
