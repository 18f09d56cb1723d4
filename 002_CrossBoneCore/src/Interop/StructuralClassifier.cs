using CrossBone.Core.Math;

namespace CrossBone.Core.Interop;

public sealed class StructuralClassification
{
    public List<string> Notes { get; } = [];
    /// <summary>Target bone name → source joint index.</summary>
    public Dictionary<string, int> ByTarget { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Position-only leg bones (knees, feet).</summary>
    public Dictionary<string, LegPositionBone> Legs { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Maps a humanoid skeleton by its shape rather than its names. The hips are the first joint
/// with two branches reaching down and one reaching up; the chest is the first joint up the spine
/// with three branches (neck and two arms). Sides come from rig space (z is the model's right).
/// Target names: pelvis, torso, head, {l|r}_shoulder, _arm (elbow), _frontarm (wrist), _hand,
/// and the leg bones {l|r}_knee, _foot. Names already mapped by hand are left out.
/// </summary>
public static class StructuralClassifier
{
    public static StructuralClassification Classify(SkeletonGraph graph, BoneMapConfig map, IReadOnlyCollection<string> manualNames)
    {
        var result = new StructuralClassification();
        var fix = map.ForwardFix();
        int count = graph.Joints.Count;
        var pos = graph.Joints.Select(j => fix.Rotate(j.RestWorldPosition)).ToArray();
        var kids = new List<int>[count];
        for (int i = 0; i < count; i++) kids[i] = [];
        for (int i = 0; i < count; i++)
        {
            if (map.IsDropped(graph.Joints[i].Name)) continue;
            int p = graph.Joints[i].ParentIndex;
            while (p >= 0 && map.IsDropped(graph.Joints[p].Name)) p = graph.Joints[p].ParentIndex;
            if (p >= 0) kids[p].Add(i);
        }
        var subtree = new List<int>[count];
        for (int i = count - 1; i >= 0; i--)
            subtree[i] = [i, .. kids[i].SelectMany(k => subtree[k])];
        float Low(int i) => subtree[i].Min(j => pos[j].Y);
        float High(int i) => subtree[i].Max(j => pos[j].Y);
        // A chain follows the child with the largest subtree down to a leaf.
        List<int> Chain(int start)
        {
            var chain = new List<int> { start };
            for (int at = start; kids[at].Count > 0 && chain.Count <= count; chain.Add(at))
                at = kids[at].OrderByDescending(k => subtree[k].Count).First();
            return chain;
        }
        char Side(int branch) => subtree[branch].Select(j => pos[j].Z).OrderBy(MathF.Abs).Last() > 0f ? 'r' : 'l';

        int hips = Enumerable.Range(0, count).FirstOrDefault(i =>
            kids[i].Count(k => Low(k) < pos[i].Y - 0.01f) >= 2 && kids[i].Any(k => High(k) > pos[i].Y + 0.01f), -1);
        if (hips < 0)
        {
            result.Notes.Add("No hips found (a joint with two branches down and one up); nothing classified.");
            return result;
        }
        void Map(string target, int joint)
        {
            if (manualNames.Contains(target, StringComparer.OrdinalIgnoreCase)) return;
            result.ByTarget[target] = joint;
            result.Notes.Add($"{target} <- '{graph.Joints[joint].Name}'");
        }
        Map("pelvis", hips);

        foreach (int leg in kids[hips].Where(k => Low(k) < pos[hips].Y - 0.01f).OrderBy(Low).Take(2))
        {
            var chain = Chain(leg);
            char side = Side(leg);
            float mid = (pos[leg].Y + Low(leg)) / 2f;
            int knee = chain.Skip(1).DefaultIfEmpty(leg).OrderBy(j => MathF.Abs(pos[j].Y - mid)).First();
            // The ankle is where the chain turns forward: its next segment runs more across than down.
            int kneeAt = chain.IndexOf(knee);
            int foot = chain[^1];
            for (int i = kneeAt + 1; i < chain.Count - 1; i++)
            {
                var step = pos[chain[i + 1]] - pos[chain[i]];
                if (MathF.Abs(step.Y) < MathF.Sqrt(step.X * step.X + step.Z * step.Z)) { foot = chain[i]; break; }
            }
            foreach (var (target, joint) in new[] { ($"{side}_knee", knee), ($"{side}_foot", foot) })
            {
                if (manualNames.Contains(target, StringComparer.OrdinalIgnoreCase)) continue;
                result.Legs[target] = new LegPositionBone { SourceJoint = graph.Joints[joint].Name, Parent = null };
                result.Notes.Add($"{target} <- '{graph.Joints[joint].Name}' (leg position)");
            }
        }

        int spine = kids[hips].Where(k => High(k) > pos[hips].Y + 0.01f).OrderByDescending(High).First();
        int chest = Chain(spine).FirstOrDefault(j => kids[j].Count >= 3, -1);
        if (chest < 0)
        {
            result.Notes.Add("No chest found (a spine joint with neck and two arms); upper body not classified.");
            return result;
        }
        Map("torso", chest);
        int neck = kids[chest].OrderByDescending(High).First();
        var headChain = Chain(neck);
        Map("head", headChain.Count >= 3 ? headChain[^2] : headChain[^1]);
        foreach (int arm in kids[chest].Where(k => k != neck).OrderByDescending(k => subtree[k].Count).Take(2))
        {
            var chain = Chain(arm);
            int start = chain.Count >= 5 ? 1 : 0; // the first joint of a long chain is the clavicle
            char side = Side(arm);
            string[] names = ["shoulder", "arm", "frontarm", "hand"];
            for (int i = 0; i < names.Length && start + i < chain.Count; i++)
                Map($"{side}_{names[i]}", chain[start + i]);
        }
        return result;
    }
}
