/*
 * Builds a joint list from a glTF node tree and computes joint world transforms. Build derives a
 * node-to-parent table from each node's children list and chooses joint nodes. It computes rest
 * world transforms and lists joints depth-first with their nearest joint ancestor as parent.
 * SampleWorldPose starts again from the nodes' rest local transforms and overwrites those that an
 * animation's channels drive at the given time. It then reruns the same world pass over the stored
 * parent table. Each animation's decoded channels are read once and cached for later samples.
 */
using CrossBone.Core.Interop.Gltf;
using CrossBone.Core.Math;

namespace CrossBone.Core.Interop;

/// <summary>A source skeleton joint with its rest transform in the file's world space.</summary>
public sealed class SkeletonJoint
{
    public required string Name { get; init; }
    public int NodeIndex { get; init; }
    /// <summary>Index of the nearest ancestor that is a joint, or -1.</summary>
    public int ParentIndex { get; init; }
    public Vec3 RestWorldPosition { get; init; }
    public Quaternion RestWorldRotation { get; init; }
}

/// <summary>
/// The joints of a glTF file (the skins' joints, or every mesh-less node when there is no skin),
/// parents first, and their world pose at rest or at a time of an animation.
/// </summary>
public sealed class SkeletonGraph
{
    /// <summary>
    /// Node index to parent node index, -1 for a root; kept from Build so SampleWorldPose resolves
    /// the same hierarchy.
    /// </summary>
    private readonly int[] _nodeParent;
    /// <summary>
    /// Decoded channels per animation index, filled lazily by ChannelsOf.
    /// </summary>
    private readonly Dictionary<int, List<(int Node, string Path, float[] Times, float[] Values, string Interpolation)>> _channels = new();

    public GltfReader Reader { get; }
    public IReadOnlyList<SkeletonJoint> Joints { get; }

    private SkeletonGraph(GltfReader reader, int[] nodeParent, List<SkeletonJoint> joints)
    {
        Reader = reader;
        _nodeParent = nodeParent;
        Joints = joints;
    }

    public static SkeletonGraph Build(GltfReader reader)
    {
        var nodes = reader.Document.Nodes ?? [];
        var parent = new int[nodes.Count];
        Array.Fill(parent, -1);
        for (int i = 0; i < nodes.Count; i++)
            foreach (int child in nodes[i].Children ?? [])
                if (child >= 0 && child < nodes.Count && child != i) parent[child] = i;

        // The HashSet merges joints shared by several skins into one entry.
        var jointNodes = new HashSet<int>((reader.Document.Skins ?? []).SelectMany(s => s.Joints));
        if (jointNodes.Count == 0)
            jointNodes.UnionWith(Enumerable.Range(0, nodes.Count).Where(i => nodes[i].Mesh is null));

        var rest = Enumerable.Range(0, nodes.Count).Select(i => Local(nodes[i])).ToArray();
        var world = WorldOf(rest, parent);
        var joints = new List<SkeletonJoint>();
        var jointOfNode = new Dictionary<int, int>();
        // Depth-first from the roots keeps each joint after its parent.
        void Visit(int node, int depth)
        {
            // Caps recursion at the node count.
            if (depth > nodes.Count) return;
            if (jointNodes.Contains(node))
            {
                // Climbs past non-joint nodes to the nearest joint ancestor; depth-first order
                // means any joint ancestor is already in jointOfNode.
                int ancestor = parent[node];
                while (ancestor >= 0 && !jointOfNode.ContainsKey(ancestor)) ancestor = parent[ancestor];
                // Recorded before Add, so it equals the new joint's index in the list.
                jointOfNode[node] = joints.Count;
                joints.Add(new SkeletonJoint
                {
                    Name = nodes[node].Name ?? $"node_{node}",
                    NodeIndex = node,
                    ParentIndex = ancestor >= 0 ? jointOfNode[ancestor] : -1,
                    RestWorldPosition = world[node].Position,
                    RestWorldRotation = world[node].Rotation,
                });
            }
            foreach (int child in nodes[node].Children ?? [])
                if (child >= 0 && child < nodes.Count && parent[child] == node) Visit(child, depth + 1);
        }
        for (int i = 0; i < nodes.Count; i++)
            if (parent[i] < 0) Visit(i, 0);
        return new SkeletonGraph(reader, parent, joints);
    }

    /// <summary>A joint by name: exact, then ignoring case, then by the last part of a path or a "prefix:" name.</summary>
    public int? FindJoint(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // At each stage the first joint in list order wins, so duplicate names resolve to the
        // earliest joint.
        int index = IndexWhere(j => j.Name == name);
        if (index < 0) index = IndexWhere(j => string.Equals(j.Name, name, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            // For example "Armature|rig:Hips" is reduced to "Hips" and matches a joint named
            // "Hips".
            string tail = LastPart(name);
            index = IndexWhere(j => string.Equals(LastPart(j.Name), tail, StringComparison.OrdinalIgnoreCase));
        }
        return index >= 0 ? index : null;
    }

    /// <summary>Each joint's world (rotation, position) at <paramref name="time"/> seconds of an animation.</summary>
    public (Quaternion Rotation, Vec3 Position)[] SampleWorldPose(int animationIndex, float time)
    {
        var nodes = Reader.Document.Nodes ?? [];
        // Starts from rest locals, so nodes without channels keep their rest transform.
        var local = Enumerable.Range(0, nodes.Count).Select(i => Local(nodes[i])).ToArray();
        foreach (var (node, path, times, values, interpolation) in ChannelsOf(animationIndex))
        {
            if (node < 0 || node >= local.Length || times.Length == 0) continue;
            int width = path == "rotation" ? 4 : 3;
            bool cubic = interpolation == "CUBICSPLINE";
            // Cubic splines store (in-tangent, value, out-tangent) per key; only the value is used.
            float[] Key(int k) => values.AsSpan((cubic ? 3 * k + 1 : k) * width, width).ToArray();
            // hi is the first key after time: 0 means before the first key, -1 means at or past
            // the last. For example, with times [0, 1, 2] and time 1.5, hi is 2 and u is 0.5.
            int hi = Array.FindIndex(times, t => t > time);
            float[] v;
            if (hi == 0) v = Key(0);
            else if (hi < 0) v = Key(times.Length - 1);
            else
            {
                float span = times[hi] - times[hi - 1];
                // STEP holds the earlier key; a zero or negative span also gives u = 0 instead of
                // dividing by it.
                float u = interpolation == "STEP" || span <= 0f ? 0f : (time - times[hi - 1]) / span;
                float[] a = Key(hi - 1), b = Key(hi);
                // Rotations use shortest-arc slerp; translation and scale blend linearly. Cubic
                // tangents are dropped, so spline keys are blended linearly too.
                v = width == 4
                    ? ToArray(Quaternion.Slerp(new Quaternion(a[0], a[1], a[2], a[3]), new Quaternion(b[0], b[1], b[2], b[3]), u))
                    : [a[0] + (b[0] - a[0]) * u, a[1] + (b[1] - a[1]) * u, a[2] + (b[2] - a[2]) * u];
            }
            var (t0, r0, s0) = local[node];
            // The default arm is scale, since ChannelsOf keeps only the translation, rotation and
            // scale paths.
            local[node] = path switch
            {
                "translation" => (new Vec3(v[0], v[1], v[2]), r0, s0),
                "rotation" => (t0, new Quaternion(v[0], v[1], v[2], v[3]).Normalized(), s0),
                _ => (t0, r0, new Vec3(v[0], v[1], v[2])),
            };
        }
        var world = WorldOf(local, _nodeParent);
        return Joints.Select(j => (world[j.NodeIndex].Rotation, world[j.NodeIndex].Position)).ToArray();
    }

    private List<(int, string, float[], float[], string)> ChannelsOf(int animationIndex)
    {
        if (_channels.TryGetValue(animationIndex, out var cached)) return cached;
        // animationIndex must index Document.Animations.
        var animation = Reader.Document.Animations![animationIndex];
        var list = new List<(int, string, float[], float[], string)>();
        foreach (var channel in animation.Channels)
        {
            // Channels with no target node or another path, such as morph weights, are skipped.
            if (channel.Target.Node is not int node || channel.Target.Path is not ("translation" or "rotation" or "scale")) continue;
            var sampler = animation.Samplers[channel.Sampler];
            list.Add((node, channel.Target.Path, Reader.ReadFloats(sampler.Input), Reader.ReadFloats(sampler.Output),
                (sampler.Interpolation ?? "LINEAR").ToUpperInvariant()));
        }
        _channels[animationIndex] = list;
        return list;
    }

    private static (Vec3 Translation, Quaternion Rotation, Vec3 Scale) Local(GltfNode node)
    {
        // Missing or short arrays fall back to zero translation, identity rotation and unit scale.
        var t = node.Translation is { Length: >= 3 } tr ? new Vec3(tr[0], tr[1], tr[2]) : Vec3.Zero;
        var r = node.Rotation is { Length: >= 4 } ro ? new Quaternion(ro[0], ro[1], ro[2], ro[3]).Normalized() : Quaternion.Identity;
        var s = node.Scale is { Length: >= 3 } sc ? new Vec3(sc[0], sc[1], sc[2]) : new Vec3(1f, 1f, 1f);
        return (t, r, s);
    }

    /// <summary>World transforms; a parent's scale applies to its children's translations.</summary>
    private static (Vec3 Position, Quaternion Rotation)[] WorldOf((Vec3 T, Quaternion R, Vec3 S)[] local, int[] parent)
    {
        // Memo of resolved world transforms; null marks a node not yet resolved.
        var world = new (Vec3 Position, Quaternion Rotation, Vec3 Scale)?[local.Length];
        (Vec3, Quaternion, Vec3) Resolve(int i, int depth)
        {
            if (world[i] is { } done) return done;
            var (t, r, s) = local[i];
            var result = (t, r, s);
            // Past the node count a node is treated as a root, which ends recursion if the parents
            // form a cycle.
            if (parent[i] >= 0 && depth < local.Length)
            {
                var (pp, pr, ps) = Resolve(parent[i], depth + 1);
                // The parent's world scale multiplies the child's translation per axis before the
                // parent's rotation and position are applied. For example, a parent at (0, 1, 0)
                // with scale 2 and no rotation puts a child with t = (0, 0.5, 0) at (0, 2, 0).
                result = (pp + pr.Rotate(new Vec3(t.X * ps.X, t.Y * ps.Y, t.Z * ps.Z)), (pr * r).Normalized(),
                    new Vec3(s.X * ps.X, s.Y * ps.Y, s.Z * ps.Z));
            }
            world[i] = result;
            return result;
        }
        // Scale is used only while resolving and is left out of the result.
        return Enumerable.Range(0, local.Length).Select(i => { var (p, r, _) = Resolve(i, 0); return (p, r); }).ToArray();
    }

    private int IndexWhere(Func<SkeletonJoint, bool> match)
    {
        for (int i = 0; i < Joints.Count; i++)
            if (match(Joints[i])) return i;
        return -1;
    }

    /// <summary>
    /// Takes the text after the last '/', '|' or ':'; with none of these, LastIndexOfAny gives -1
    /// and the whole name is returned.
    /// </summary>
    private static string LastPart(string name) => name[(name.LastIndexOfAny(['/', '|', ':']) + 1)..];

    /// <summary>
    /// Uses the same x, y, z, w layout that Key reads from glTF rotation output.
    /// </summary>
    private static float[] ToArray(Quaternion q) => [q.X, q.Y, q.Z, q.W];
}
