/*
 * Turns a project's bone definitions and a baked animation document into a glTF GLB, driving one
 * GltfBinaryWriter for all binary data. ResolveBones picks the project bones named by the baked
 * document, in baked order, and that order fixes node indices, joint indices and inverse-bind rows
 * alike. ComputeWorldBindPositions sums offsets up the parent chain, and those positions feed both
 * the translation-only inverse-bind matrices and BuildPlaceholderMesh, which makes one six-vertex
 * shape per bone weighted wholly to its own joint. BuildAnimation then adds, per clip, a rotation
 * channel for each bone and a translation channel only where the bone moves, and ToGlb serialises
 * everything once all accessors exist.
 */
using System.Text.Json;
using CrossBone.Core.Models;
using CrossBone.Core.Serialization;

namespace CrossBone.Core.Interop.Gltf;

/// <summary>
/// Converts a baked project document plus the project's rig
/// definition (<see cref="CrossBoneProject.Bones"/>) into a single-rig glTF 2.0
/// GLB. Written from scratch — no external glTF library.
///
/// The rig has no skinned mesh of its own, so the export also emits a
/// lightweight <b>placeholder bone mesh</b> (one octahedron-style shape per
/// bone, pointing from the bone toward its first child) skinned to the full
/// bone table. Its only job is to give glTF viewers and Blender something to
/// look at and to keep the skeleton + skin + animation data live.
/// </summary>
public static class GltfExporter
{
    /// <summary>
    /// Builds a GLB for one rig: one joint node per baked bone
    /// (node order == bone order), one animation per baked clip.
    /// </summary>
    public static byte[] ExportGlb(CrossBoneProject project, BakedDocument baked, string generator = "CrossBone")
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(baked);

        var bones = ResolveBones(project, baked);
        var writer = new GltfBinaryWriter();
        var document = new GltfDocument { Asset = new GltfAsset { Generator = generator } };

        // ---- Skeleton: one node per bone, parented through the bone table. ----
        var nodes = new List<GltfNode>(bones.Count + 1);
        // Maps each bone name to its node index; if the baked table repeats a name, the later
        // index wins.
        var indexByName = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < bones.Count; i++) indexByName[bones[i].Name] = i;

        // World positions ignore rotation, matching the rotation-free inverse-bind matrices built
        // below.
        var worldBind = ComputeWorldBindPositions(bones, indexByName);

        // Roots are the joints with no resolvable parent; multiple roots share
        // one glTF scene.
        var roots = new List<int>();
        // All nodes are created before any child links, so a parent that comes later in bone order
        // already exists when its children are attached.
        for (var i = 0; i < bones.Count; i++)
        {
            var bone = bones[i];
            nodes.Add(new GltfNode
            {
                Name = bone.Name,
                Translation = new[] { bone.Offset[0], bone.Offset[1], bone.Offset[2] },
            });
        }
        for (var i = 0; i < bones.Count; i++)
        {
            var parent = bones[i].Parent;
            // A bone whose parent is null or names no bone in the table becomes a root.
            if (parent is not null && indexByName.TryGetValue(parent, out var parentIndex))
            {
                var parentNode = nodes[parentIndex];
                (parentNode.Children ??= new List<int>()).Add(i);
            }
            else
            {
                roots.Add(i);
            }
        }

        // ---- Rig reference pose: inverse-bind matrices for skinning. ----
        var inverseBind = new float[bones.Count * 16];
        // The array starts zeroed, so only the diagonal and the translation column are set; e.g.
        // bind position (0, 1, 0) gives entries 12 to 14 of 0, -1, 0.
        for (var i = 0; i < bones.Count; i++)
        {
            // Column-major glTF MAT4: inverse bind for a bone that carries no
            // rotation is a pure translation by the negated bind position.
            var px = worldBind[i].x;
            var py = worldBind[i].y;
            var pz = worldBind[i].z;
            inverseBind[i * 16 + 0] = 1;
            inverseBind[i * 16 + 5] = 1;
            inverseBind[i * 16 + 10] = 1;
            inverseBind[i * 16 + 12] = -px;
            inverseBind[i * 16 + 13] = -py;
            inverseBind[i * 16 + 14] = -pz;
            inverseBind[i * 16 + 15] = 1;
        }
        // This is the writer's first accessor, holding one MAT4 per bone in bone order.
        var inverseBindAccessor = writer.AddMat4Accessor(inverseBind);

        // Joints are 0 to n-1 because joint nodes fill the first n node slots in bone order;
        // Skeleton falls back to node 0 when no root was found.
        var skin = new GltfSkin
        {
            Name = "crossbone_rig",
            InverseBindMatrices = inverseBindAccessor,
            Skeleton = roots.Count > 0 ? roots[0] : 0,
            Joints = Enumerable.Range(0, bones.Count).ToList(),
        };

        // ---- Placeholder bone mesh: one shape per bone. ----
        BuildPlaceholderMesh(bones, indexByName, worldBind, writer, out var primitive);
        var mesh = new GltfMesh { Name = "rig_placeholder", Primitives = { primitive } };

        // The mesh node comes after all joint nodes, so joint indices stay equal to bone indices;
        // Mesh 0 and Skin 0 name the single mesh and skin assigned below.
        var meshNodeIndex = nodes.Count;
        nodes.Add(new GltfNode
        {
            Name = "rig_placeholder",
            Mesh = 0,
            Skin = 0,
        });

        // ---- Animations: one per baked clip. ----
        document.Animations = new List<GltfAnimation>();
        // Clips add their accessors to the same writer, so this must run before ToGlb, which
        // writes only the accessors present when it commits.
        foreach (var clip in baked.Clips)
            document.Animations.Add(BuildAnimation(clip, bones, indexByName, writer));

        document.Nodes = nodes;
        document.Meshes = new List<GltfMesh> { mesh };
        document.Skins = new List<GltfSkin> { skin };
        // Material 0, referenced by the placeholder primitive; double-sided so the shapes show
        // whichever way they face.
        document.Materials = new List<GltfMaterial>
        {
            new GltfMaterial
            {
                Name = "bone_placeholder",
                PbrMetallicRoughness = new GltfPbrMetallicRoughness
                {
                    BaseColorFactor = new[] { 0.85f, 0.6f, 0.45f, 1f },
                    MetallicFactor = 0f,
                    RoughnessFactor = 0.9f,
                },
                DoubleSided = true,
            },
        };

        // The scene lists every root joint plus the mesh node, which has no parent of its own.
        var sceneNodes = new List<int>(roots) { meshNodeIndex };
        document.Scenes = new List<GltfScene> { new() { Name = "CrossBone", Nodes = sceneNodes } };
        document.Scene = 0;
        // ToDictionary throws if two clips share a name; each clip's loop, duration and events are
        // also stored on its own animation's extras.
        document.Extras = JsonSerializer.SerializeToElement(
            new
            {
                crossbone = new
                {
                    exportVersion = 2,
                    bakedVersion = baked.Version,
                    schemaVersion = 1,
                    fps = baked.Fps,
                    clips = baked.Clips.ToDictionary(clip => clip.Name, clip => new
                    {
                        loop = clip.Loop,
                        duration = clip.Duration,
                        events = clip.Events,
                    }),
                },
            },
            GltfDocument.SerializerOptions);

        return writer.ToGlb(document);
    }

    // ------------------------------------------------------------------
    // Rig resolution
    // ------------------------------------------------------------------

    private static List<BoneDefinition> ResolveBones(CrossBoneProject project, BakedDocument baked)
    {
        // A null or empty bone table is rejected up front rather than failing per bone below.
        if (project.Bones is null || project.Bones.Count == 0)
            throw new InvalidOperationException("The project has no bones[] table — a rig definition is required to export a skeleton.");

        // The baked document's own bone table is the ordered node set; the project's
        // bones[] must cover it (by name). If the project repeats a name, the
        // later entry wins.
        var byName = new Dictionary<string, BoneDefinition>(StringComparer.Ordinal);
        // Null entries and entries without a name are skipped.
        foreach (var bone in project.Bones)
        {
            if (bone?.Name is not null) byName[bone.Name] = bone;
        }

        // Output follows the baked order and drops project bones the baked document never names;
        // e.g. project bones A, B, C with baked bones C, A yield C, A.
        var result = new List<BoneDefinition>(baked.Bones.Count);
        foreach (var name in baked.Bones)
        {
            if (!byName.TryGetValue(name, out var bone))
                throw new InvalidOperationException($"Baked clip references bone '{name}' that is missing from the project's bones[] table.");
            result.Add(bone);
        }
        return result;
    }

    private static (float x, float y, float z)[] ComputeWorldBindPositions(List<BoneDefinition> bones, Dictionary<string, int> indexByName)
    {
        // Resolve each bone's world-space bind position by accumulating offsets
        // up the parent chain. Memoised so each bone is resolved once.
        var world = new (float x, float y, float z)[bones.Count];
        var resolved = new bool[bones.Count];
        (float x, float y, float z) Compute(int i)
        {
            // The memo check keeps shared ancestors from being summed again for each descendant.
            if (resolved[i]) return world[i];
            var bone = bones[i];
            var px = bone.Offset[0];
            var py = bone.Offset[1];
            var pz = bone.Offset[2];
            // The pi != i test stops a bone listed as its own parent from recursing; e.g. root
            // offset (0, 1, 0) and child offset (0, 0.5, 0) give the child a world position of (0,
            // 1.5, 0).
            if (bone.Parent is not null && indexByName.TryGetValue(bone.Parent, out var pi) && pi != i)
            {
                var parent = Compute(pi);
                px += parent.x;
                py += parent.y;
                pz += parent.z;
            }
            world[i] = (px, py, pz);
            resolved[i] = true;
            return world[i];
        }

        for (var i = 0; i < bones.Count; i++) Compute(i);
        return world;
    }

    // ------------------------------------------------------------------
    // Placeholder mesh
    // ------------------------------------------------------------------

    private static void BuildPlaceholderMesh(List<BoneDefinition> bones, Dictionary<string, int> indexByName,
        (float x, float y, float z)[] worldBind, GltfBinaryWriter writer, out GltfPrimitive primitive)
    {
        // childOf keeps the first child in bone order for each bone, or -1; later children play no
        // part in the shape's direction.
        var childOf = new int[bones.Count];
        Array.Fill(childOf, -1);
        for (var i = 0; i < bones.Count; i++)
        {
            var parent = bones[i].Parent;
            if (parent is not null && indexByName.TryGetValue(parent, out var pi) && childOf[pi] < 0)
                childOf[pi] = i;
        }

        // Capacity hints: six vertices and eight triangles per bone.
        var positions = new List<float>(bones.Count * 6 * 3);
        var joints = new List<ushort>(bones.Count * 6 * 4);
        var weights = new List<float>(bones.Count * 6 * 4);
        var indices = new List<uint>(bones.Count * 8 * 3);

        for (var bone = 0; bone < bones.Count; bone++)
        {
            var pos = worldBind[bone];
            float tipx, tipy, tipz;
            float length;
            // With a child, the shape points at it and spans the full distance between the two
            // bind positions.
            if (childOf[bone] >= 0)
            {
                var child = worldBind[childOf[bone]];
                tipx = child.x - pos.x;
                tipy = child.y - pos.y;
                tipz = child.z - pos.z;
                length = MathF.Sqrt(tipx * tipx + tipy * tipy + tipz * tipz);
            }
            else
            {
                (tipx, tipy) = (0f, 1f);
                tipz = 0f;
                // A leaf defaults to a 0.05 shape pointing up +Y; if it sits apart from its parent
                // it instead points away from the parent with half the gap, capped at 0.08, e.g. a
                // leaf 0.1 above its parent gets 0.05 and one 1.0 above gets 0.08.
                length = 0.05f;
                if (bones[bone].Parent is not null && indexByName.TryGetValue(bones[bone].Parent!, out var parentIdx))
                {
                    var parentPos = worldBind[parentIdx];
                    var rx = pos.x - parentPos.x;
                    var ry = pos.y - parentPos.y;
                    var rz = pos.z - parentPos.z;
                    var rn = MathF.Sqrt(rx * rx + ry * ry + rz * rz);
                    if (rn > 1e-5f)
                    {
                        (tipx, tipy, tipz) = (rx, ry, rz);
                        length = MathF.Min(rn * 0.5f, 0.08f);
                    }
                }
            }

            // A child at the same position gives a zero direction, so the shape falls back to +Y
            // with length 0.05.
            var tipLength = MathF.Sqrt(tipx * tipx + tipy * tipy + tipz * tipz);
            if (tipLength < 1e-6f) { tipx = 0; tipy = 1; tipz = 0; tipLength = 1f; if (length < 1e-5f) length = 0.05f; }
            var nx = tipx / tipLength;
            var ny = tipy / tipLength;
            var nz = tipz / tipLength;
            // Any remaining near-zero length is also replaced by 0.05.
            if (length < 1e-5f) length = 0.05f;

            // Any vector not parallel to N makes a valid tangent seed.
            var seed = MathF.Abs(nx) < 0.9f ? (x: 1f, y: 0f, z: 0f) : (x: 0f, y: 0f, z: 1f);
            // The seed is the X axis unless N lies mostly along X, where Z is used; t1 and t2 then
            // come out perpendicular to N and to each other, giving the ring's two axes.
            var t1 = Normalize(Cross((nx, ny, nz), seed));
            var t2 = Normalize(Cross((nx, ny, nz), t1));

            // A four-vertex ring around the shaft, a quarter of the way from
            // the bone root to its tip.
            var width = MathF.Max(0.006f, length * 0.12f);
            // Width is 12% of length with a floor of 0.006; e.g. length 0.5 gives 0.06, length
            // 0.05 gives 0.006.
            var mid = (
                x: pos.x + nx * length * 0.25f,
                y: pos.y + ny * length * 0.25f,
                z: pos.z + nz * length * 0.25f);

            // Per-bone layout is vertex 0 at the root, 1 to 4 on the ring, 5 at the tip;
            // vertexStart is the first of the six in the shared list.
            var vertexStart = positions.Count / 3;

            AppendVertex(positions, joints, weights, bone, pos.x, pos.y, pos.z);
            AppendVertex(positions, joints, weights, bone, mid.x + t1.x * width, mid.y + t1.y * width, mid.z + t1.z * width);
            AppendVertex(positions, joints, weights, bone, mid.x + t2.x * width, mid.y + t2.y * width, mid.z + t2.z * width);
            AppendVertex(positions, joints, weights, bone, mid.x - t1.x * width, mid.y - t1.y * width, mid.z - t1.z * width);
            AppendVertex(positions, joints, weights, bone, mid.x - t2.x * width, mid.y - t2.y * width, mid.z - t2.z * width);
            AppendVertex(positions, joints, weights, bone, pos.x + nx * length, pos.y + ny * length, pos.z + nz * length);

            // Each side adds two triangles, one fanned from the root and one from the tip with
            // opposite vertex order; side 3 wraps its ringB back to ring vertex 1.
            for (var side = 0; side < 4; side++)
            {
                var ringA = vertexStart + 1 + side;
                var ringB = vertexStart + 1 + ((side + 1) % 4);
                // Front (bone root) cap
                indices.Add((uint)vertexStart);
                indices.Add((uint)ringB);
                indices.Add((uint)ringA);
                // Back (bone tip) cap
                indices.Add((uint)(vertexStart + 5));
                indices.Add((uint)ringA);
                indices.Add((uint)ringB);
            }
        }

        // POSITION keeps its min and max while weights skip them; the index accessor gets a
        // different target value from the vertex attributes.
        var positionAccessor = writer.AddFloatAccessor(positions.ToArray(), "VEC3", 34962);
        var jointsAccessor = writer.AddUShortAccessor(joints.ToArray(), "VEC4", 34962);
        var weightsAccessor = writer.AddFloatAccessor(weights.ToArray(), "VEC4", 34962, withMinMax: false);
        var indicesAccessor = writer.AddUIntAccessor(indices.ToArray(), 34963);

        // Material 0 is the single placeholder material added in ExportGlb.
        primitive = new GltfPrimitive
        {
            Attributes =
            {
                ["POSITION"] = positionAccessor,
                ["JOINTS_0"] = jointsAccessor,
                ["WEIGHTS_0"] = weightsAccessor,
            },
            Indices = indicesAccessor,
            Material = 0,
            Mode = 4, // TRIANGLES
        };
    }

    private static void AppendVertex(List<float> positions, List<ushort> joints, List<float> weights,
        int bone, float x, float y, float z)
    {
        // Each vertex binds wholly to its own bone: joint slot 0 holds the bone at weight 1, the
        // other three slots hold joint 0 at weight 0, so each shape moves rigidly with its joint.
        positions.Add(x); positions.Add(y); positions.Add(z);
        joints.Add((ushort)bone); joints.Add(0); joints.Add(0); joints.Add(0);
        weights.Add(1f); weights.Add(0f); weights.Add(0f); weights.Add(0f);
    }

    // ------------------------------------------------------------------
    // Animations
    // ------------------------------------------------------------------

    private static GltfAnimation BuildAnimation(BakedClip clip, List<BoneDefinition> bones,
        Dictionary<string, int> indexByName, GltfBinaryWriter writer)
    {
        var animation = new GltfAnimation { Name = clip.Name };
        // One time accessor per clip serves as the input of every sampler in that clip.
        var times = clip.Frames.Select(frame => frame.Seconds).ToArray();
        var timeAccessor = writer.AddFloatAccessor(times, "SCALAR", withMinMax: true);

        foreach (var bone in bones)
        {
            // The node index comes from the name map, which matches the bone index unless a name
            // repeats.
            var nodeIndex = indexByName[bone.Name];

            // Rotation channel for every bone, translation only when some
            // frame actually moves the bone away from its bind offset.
            var rotations = new float[clip.Frames.Count * 4];
            // The previous-quaternion values are read only from frame 1 on, so their starting
            // identity never affects frame 0.
            float prevQx = 0, prevQy = 0, prevQz = 0, prevQw = 1;
            bool hasTranslation = false;
            var translations = new float[clip.Frames.Count * 3];

            for (var f = 0; f < clip.Frames.Count; f++)
            {
                // Each local entry holds translation in slots 0 to 2 and a quaternion x, y, z, w
                // in slots 3 to 6, so fewer than seven values fail the same way as a missing bone.
                if (!clip.Frames[f].Local.TryGetValue(bone.Name, out var local) || local.Length < 7)
                    throw new InvalidOperationException($"Baked frame {f} of clip '{clip.Name}' is missing bone '{bone.Name}'.");

                var qx = local[3]; var qy = local[4]; var qz = local[5]; var qw = local[6];
                // Keep the quaternion hemisphere continuous so interpolation
                // never takes the "long way".
                if (f > 0 && (qx * prevQx + qy * prevQy + qz * prevQz + qw * prevQw) < 0f)
                {
                    // Negating all four components gives the same rotation; e.g. previous (0, 0,
                    // 0, 1) and current (0, 0, 0, -1) have dot -1, so the current key becomes (0,
                    // 0, 0, 1).
                    qx = -qx; qy = -qy; qz = -qz; qw = -qw;
                }

                rotations[f * 4 + 0] = qx;
                rotations[f * 4 + 1] = qy;
                rotations[f * 4 + 2] = qz;
                rotations[f * 4 + 3] = qw;
                prevQx = qx; prevQy = qy; prevQz = qz; prevQw = qw;

                translations[f * 3 + 0] = local[0];
                translations[f * 3 + 1] = local[1];
                translations[f * 3 + 2] = local[2];
                // Any frame more than 1e-6 off the bind offset on any axis turns on the
                // translation channel; otherwise the node's static Translation already holds the
                // offset.
                if (MathF.Abs(local[0] - bone.Offset[0]) > 1e-6f ||
                    MathF.Abs(local[1] - bone.Offset[1]) > 1e-6f ||
                    MathF.Abs(local[2] - bone.Offset[2]) > 1e-6f)
                {
                    hasTranslation = true;
                }
            }

            // Sampler and channel are added as a pair, so Samplers.Count - 1 is the sampler just
            // added.
            var rotationOutput = writer.AddFloatAccessor(rotations, "VEC4", withMinMax: false);
            animation.Samplers.Add(new GltfAnimationSampler { Input = timeAccessor, Output = rotationOutput });
            animation.Channels.Add(new GltfAnimationChannel
            {
                Sampler = animation.Samplers.Count - 1,
                Target = new GltfAnimationTarget { Node = nodeIndex, Path = "rotation" },
            });

            if (hasTranslation)
            {
                var translationOutput = writer.AddFloatAccessor(translations, "VEC3", withMinMax: false);
                animation.Samplers.Add(new GltfAnimationSampler { Input = timeAccessor, Output = translationOutput });
                animation.Channels.Add(new GltfAnimationChannel
                {
                    Sampler = animation.Samplers.Count - 1,
                    Target = new GltfAnimationTarget { Node = nodeIndex, Path = "translation" },
                });
            }
        }

        // Loop, duration and events travel only in extras; the channels carry none of them.
        animation.Extras = JsonSerializer.SerializeToElement(
            new { crossbone = new { loop = clip.Loop, duration = clip.Duration, events = clip.Events } },
            GltfDocument.SerializerOptions);
        return animation;
    }

    // ------------------------------------------------------------------
    // Small vector math (no System.Numerics dependency)
    // ------------------------------------------------------------------

    private static (float x, float y, float z) Cross((float x, float y, float z) a, (float x, float y, float z) b)
        => (a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    /// <summary>
    /// Near-zero input returns +Y instead of dividing by a tiny length.
    /// </summary>
    private static (float x, float y, float z) Normalize((float x, float y, float z) value)
    {
        var n = MathF.Sqrt(value.x * value.x + value.y * value.y + value.z * value.z);
        return n <= 1e-6f ? (0f, 1f, 0f) : (value.x / n, value.y / n, value.z / n);
    }
}
