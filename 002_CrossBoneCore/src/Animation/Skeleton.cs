using CrossBone.Core.Math;
using CrossBone.Core.Models;

namespace CrossBone.Core.Animation;

/// <summary>A posable bone: local rotation and position relative to its parent.</summary>
public sealed class Bone
{
    public string Name { get; }
    public Bone? Parent { get; }

    /// <summary>Bind offset from the parent.</summary>
    public Vec3 Offset { get; }

    public Quaternion LocalRotation { get; private set; } = Quaternion.Identity;
    public Vec3 LocalPosition { get; private set; }

    public Bone(string name, Bone? parent, Vec3 offset)
    {
        Name = name;
        Parent = parent;
        Offset = offset;
        LocalPosition = offset;
    }

    /// <summary>Sets the local pose; a null position puts the bone back at its offset.</summary>
    public void ApplyPose(Quaternion rotation, Vec3? position)
    {
        LocalRotation = rotation;
        LocalPosition = position ?? Offset;
    }
}

/// <summary>A bone's world transform at one moment.</summary>
public sealed record BonePoseSnapshot(string Name, string? Parent, Vec3 WorldPosition, Quaternion WorldRotation);

/// <summary>Bones with every parent listed before its children.</summary>
public sealed class Skeleton
{
    private readonly List<Bone> _bones;

    public Skeleton(IEnumerable<Bone> bonesParentsFirst) => _bones = bonesParentsFirst.ToList();

    public IReadOnlyList<Bone> Bones => _bones;

    /// <summary>World pose in bone order: rotation = parent × local, position = parent + parent.Rotate(local).</summary>
    public IReadOnlyList<BonePoseSnapshot> GetWorldPose()
    {
        var world = new Dictionary<Bone, (Vec3 Position, Quaternion Rotation)>(_bones.Count);
        var pose = new List<BonePoseSnapshot>(_bones.Count);
        foreach (var bone in _bones)
        {
            var position = bone.LocalPosition;
            var rotation = bone.LocalRotation;
            if (bone.Parent is not null && world.TryGetValue(bone.Parent, out var parent))
            {
                position = parent.Position + parent.Rotation.Rotate(position);
                rotation = (parent.Rotation * rotation).Normalized();
            }
            world[bone] = (position, rotation);
            pose.Add(new BonePoseSnapshot(bone.Name, bone.Parent?.Name, position, rotation));
        }
        return pose;
    }
}

public static class SkeletonBuilder
{
    /// <summary>
    /// Builds the project's bones parents first. A bone whose parent is missing, or that sits in
    /// a parent cycle, becomes a root.
    /// </summary>
    public static Skeleton BuildFromProject(CrossBoneProject project)
    {
        var definitions = (project.Bones ?? []).Where(b => b?.Name is not null).ToList();
        var names = new HashSet<string>(definitions.Select(b => b.Name));
        var built = new Dictionary<string, Bone>();
        var ordered = new List<Bone>(definitions.Count);
        var pending = definitions;
        while (pending.Count > 0)
        {
            var next = new List<BoneDefinition>();
            foreach (var def in pending)
            {
                bool root = def.Parent is null || !names.Contains(def.Parent);
                if (!root && !built.ContainsKey(def.Parent!))
                {
                    next.Add(def);
                    continue;
                }
                Add(def, root ? null : built[def.Parent!]);
            }
            // Nothing placed this pass: the rest hang in a cycle, so the first of them becomes a root.
            if (next.Count == pending.Count)
            {
                Add(next[0], null);
                next.RemoveAt(0);
            }
            pending = next;
        }
        return new Skeleton(ordered);

        void Add(BoneDefinition def, Bone? parent)
        {
            var o = def.Offset ?? [];
            var bone = new Bone(def.Name, parent, new Vec3(At(o, 0), At(o, 1), At(o, 2)));
            built.TryAdd(def.Name, bone);
            ordered.Add(bone);
        }
        static float At(float[] values, int i) => i < values.Length ? values[i] : 0f;
    }
}
