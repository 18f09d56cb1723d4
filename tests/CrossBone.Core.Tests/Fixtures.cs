/*
 * Builds throwaway rigs on disk for the tests: a JSON project with bones, stances, clips and
 * attachments, and glTF skeletons that may carry one rotation animation. Every helper first makes
 * a new, uniquely named temp folder, writes its file there and returns the path, so tests never
 * share or overwrite files. Project writes the default JSON and loads it back through
 * CrossBoneJson.LoadFile. WriteGltf builds the node tree, skin and scene in memory, then has
 * GltfBinaryWriter emit the JSON and the .bin that go side by side.
 */
using CrossBone.Core.Interop.Gltf;
using CrossBone.Core.Models;
using CrossBone.Core.Serialization;

namespace CrossBoneSpecs;

/// <summary>Small rigs the tests write to a temporary folder.</summary>
internal static class Fixtures
{
    // Bones are listed child first on purpose: the loader must order them parents first.
    public const string ProjectJson = """
    {
      "formatVersion": 2,
      "bones": [
        { "name": "hand", "parent": "arm", "offset": [0.5, 0, 0], "renderOrder": 2 },
        { "name": "origin" },
        { "name": "pelvis", "parent": "origin", "offset": [0, 1, 0] },
        { "name": "arm", "parent": "pelvis", "offset": [0, 0.5, 0], "renderOrder": 1 }
      ],
      "stances": {
        "rest":   { "d3": { "arm": { "z": 0 },  "pelvis": { "position": [0, 0, 0] } } },
        "raise":  { "d3": { "arm": { "z": 90 }, "pelvis": { "position": [0, 0, 0] } },
                    "attachments": { "hand": { "assetType": "equipment-slot", "assetId": "sword" } } },
        "crouch": { "d3": { "arm": { "z": 0 },  "pelvis": { "position": [0, -0.25, 0] } } }
      },
      "clips": {
        "idle": { "loop": true, "totalDur": 1.0,
                  "phases": [ { "stance": "rest", "fraction": 0.5 }, { "stance": "raise", "fraction": 0.5, "ease": "easeInOut" } ] },
        "Attack": { "totalDur": 0.6, "events": { "hit": 0.5 },
                    "attackPhases": { "windupFraction": 2, "strikeFraction": 1, "recoveryFraction": 1 },
                    "phases": [ { "stance": "raise", "fraction": 0.5 }, { "stance": "crouch", "fraction": 0.25 }, { "stance": "rest", "fraction": 0.25 } ] }
      },
      "attachments": { "pelvis": { "assetId": "body" } }
    }
    """;

    public static string TempDir()
    {
        // The GUID in "N" format is 32 hex digits with no dashes, so each call gets its own
        // folder. Nothing here deletes these folders.
        var dir = Path.Combine(Path.GetTempPath(), "crossbone-specs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string WriteProject(string json = ProjectJson)
    {
        // The file name is fixed, but each call gets a fresh folder, so paths never collide.
        var path = Path.Combine(TempDir(), "rig.crossbone.json");
        File.WriteAllText(path, json);
        return path;
    }

    /// <summary>
    /// Each call writes a new file and loads it again, so every test gets its own project object
    /// and may change it freely.
    /// </summary>
    public static CrossBoneProject Project() => CrossBoneJson.LoadFile(WriteProject());

    /// <summary>
    /// A .gltf + .bin skeleton: joints (name, parent index or -1, translation), all in one skin,
    /// and optionally one animation rotating one joint (keys at the given times, xyzw each).
    /// </summary>
    public static string WriteGltf((string Name, int Parent, float[] T)[] joints,
        string? animation = null, int animatedJoint = 0, float[]? times = null, float[]? rotations = null)
    {
        var writer = new GltfBinaryWriter();
        // Node index equals joint index. The parent indices, the skin joint list and the animated
        // joint all rely on this.
        var nodes = joints.Select(j => new GltfNode { Name = j.Name, Translation = j.T }).ToList();
        // Children lists are only created for joints that have a child, and a negative parent
        // marks a root. A parent index outside the array would throw.
        for (int i = 0; i < joints.Length; i++)
            if (joints[i].Parent >= 0) (nodes[joints[i].Parent].Children ??= []).Add(i);
        // The skin lists every joint, 0 to n-1. The scene roots are the joints with a negative
        // parent. In WaveGltf that is only Hips, index 0.
        var document = new GltfDocument
        {
            Nodes = nodes,
            Skins = [new GltfSkin { Joints = Enumerable.Range(0, joints.Length).ToList() }],
            Scenes = [new GltfScene { Nodes = Enumerable.Range(0, joints.Length).Where(i => joints[i].Parent < 0).ToList() }],
            Scene = 0,
        };
        // Without an animation name, the times and rotations arrays are ignored.
        if (animation is not null)
        {
            var anim = new GltfAnimation { Name = animation };
            // The input holds one scalar key time per entry. The output holds four floats (x, y,
            // z, w) per key, so rotations needs four times as many values as times.
            anim.Samplers.Add(new GltfAnimationSampler
            {
                Input = writer.AddFloatAccessor(times, "SCALAR"),
                Output = writer.AddFloatAccessor(rotations, "VEC4", withMinMax: false),
            });
            // Sampler 0 is the only sampler added above.
            anim.Channels.Add(new GltfAnimationChannel { Sampler = 0, Target = new GltfAnimationTarget { Node = animatedJoint, Path = "rotation" } });
            document.Animations = [anim];
        }
        var dir = TempDir();
        // The .bin is written under the same name that was passed to ToGltfWithBin, and it sits in
        // the same folder as the .gltf.
        var (json, bin) = writer.ToGltfWithBin(document, "rig.bin");
        File.WriteAllBytes(Path.Combine(dir, "rig.bin"), bin);
        var path = Path.Combine(dir, "rig.gltf");
        File.WriteAllText(path, json);
        return path;
    }

    /// <summary>Rig with a spine along y and a hand 0.5 m in front (+z, the glTF forward); "wave" turns the spine 90° about x.</summary>
    public static string WaveGltf()
    {
        // s is about 0.7071, so (s, 0, 0, s) is a 90° turn about x. The middle key (0.3826834, 0,
        // 0, 0.9238795) is 45° about x. The keys at 0, 0.5 and 1 s go from no turn to 45° to 90°
        // on joint 1, which is Spine.
        float s = MathF.Sqrt(0.5f);
        return WriteGltf(
            [("Hips", -1, [0f, 1f, 0f]), ("Spine", 0, [0f, 0.5f, 0f]), ("Hand", 1, [0f, 0f, 0.5f])],
            "wave", 1, [0f, 0.5f, 1f], [0f, 0f, 0f, 1f, 0.3826834f, 0f, 0f, 0.9238795f, s, 0f, 0f, s]);
    }
}
