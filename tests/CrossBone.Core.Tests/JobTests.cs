/*
 * Checks CrossBone core end to end. It loads a project file, compiles clips, plays and crossfades
 * them on a skeleton, and resolves attack timing. It also validates projects and rig contracts,
 * imports a glTF rig and exports a GLB that imports back. Near, World and Run are internal static
 * so RuleTests can use them through `using static`. Run advances a controller in fixed small
 * steps, so timing checks see the same sequence of updates every time.
 */
using System.Text;
using System.Text.Json;
using CrossBone.Core.Animation;
using CrossBone.Core.AnimationContracts;
using CrossBone.Core.Interop;
using CrossBone.Core.Interop.Gltf;
using CrossBone.Core.Math;
using CrossBone.Core.Serialization;
using CrossBone.Core.Validation;

namespace CrossBoneSpecs;

public class JobTests
{
    /// <summary>
    /// Absolute difference check, with a default tolerance of 0.001.
    /// </summary>
    internal static void Near(float expected, float actual, float tolerance = 1e-3f) =>
        Assert.True(MathF.Abs(expected - actual) <= tolerance, $"expected {expected}, got {actual}");

    /// <summary>
    /// Single throws if the bone name is missing or appears more than once in the world pose.
    /// </summary>
    internal static Vec3 World(Skeleton skeleton, string bone) =>
        skeleton.GetWorldPose().Single(b => b.Name == bone).WorldPosition;

    internal static void Run(AnimController controller, float seconds)
    {
        // Steps are at most 0.05 s, and the last step takes the remainder. For example, 0.3 s runs
        // six steps, and 0.12 s runs 0.05, 0.05 and 0.02. The 1e-6 cutoff absorbs float drift from
        // repeated subtraction, so no tiny extra update runs.
        for (; seconds > 1e-6f; seconds -= 0.05f)
            controller.Update(MathF.Min(seconds, 0.05f));
    }

    [Fact]
    public void Loads_a_project_file_and_compiles_its_clips()
    {
        var project = CrossBoneJson.LoadFile(Fixtures.WriteProject());

        // "attack" resolves to "Attack" ignoring case; each phase holds its stance's pose.
        var clip = AnimClipCompiler.Compile("attack", project);

        Assert.Equal("Attack", clip.Name);
        // The fixture's Attack clip has no "loop" entry.
        Assert.False(clip.Loop);
        Assert.Equal(["raise", "crouch", "rest"], clip.Phases.Select(p => p.TargetStanceName));
        // raise turns the arm 90° about z, which gives a quaternion with z = w = sin 45° ≈ 0.7071.
        var raised = clip.Phases[0].Pose["arm"].Rotation;
        Near(MathF.Sqrt(0.5f), raised.Z);
        Near(MathF.Sqrt(0.5f), raised.W);
        // Phase 1 is crouch, whose pelvis position is lowered by 0.25.
        Near(-0.25f, clip.Phases[1].Pose["pelvis"].Position!.Value.Y);
        // No clip is named "run" in any letter case.
        Assert.Throws<KeyNotFoundException>(() => AnimClipCompiler.Compile("run", project));
    }

    [Fact]
    public void Plays_a_clip_and_crossfades_on_the_skeleton()
    {
        var project = Fixtures.Project();
        var skeleton = SkeletonBuilder.BuildFromProject(project);
        var controller = new AnimController(skeleton);
        var events = new List<string>();
        controller.OnAnimEvent = events.Add;
        // At rest, the pelvis is at y 1 and the arm at y 1.5. The hand sits 0.5 along x from the
        // arm.
        Near(0.5f, World(skeleton, "hand").X);

        // The duration matches the clip's totalDur. Passing the project's events lets "hit", at
        // fraction 0.5, fire through OnAnimEvent.
        controller.Play(AnimClipCompiler.Compile("Attack", project), 0.6f, project.Clips["Attack"].Events!);
        // 0.3 s is fraction 0.5 of the 0.6 s clip, the end of the raise phase. Turning the hand's
        // (0.5, 0, 0) offset 90° about z gives (0, 0.5, 0), so the hand is at y 1.5 + 0.5 = 2.
        Run(controller, 0.3f);
        // The arm has turned 90° about z: the hand now sits above it.
        var hand = World(skeleton, "hand");
        Near(0f, hand.X);
        Near(2f, hand.Y);

        // At 0.45 s (fraction 0.75), "hit" has fired exactly once and the crouch phase is
        // complete, so the pelvis is at 1 − 0.25 = 0.75.
        Run(controller, 0.15f);
        Assert.Equal(["hit"], events);
        Near(0.75f, World(skeleton, "pelvis").Y);

        // The fade is 0.2 s long, so after 0.1 s progress is about 0.5. The pelvis is then between
        // crouched (0.75) and idle's unshifted height (1), and the range excludes both ends.
        controller.Crossfade(AnimClipCompiler.Compile("idle", project), 1f, 0.2f);
        Run(controller, 0.1f);
        Assert.True(controller.CurrentState.IsCrossfading);
        Near(0.5f, controller.CurrentState.CrossfadeProgress, 0.01f);
        float halfway = World(skeleton, "pelvis").Y;
        Assert.InRange(halfway, 0.76f, 0.99f);

        // 0.2 s more is past the 0.2 s fade, so only idle remains.
        Run(controller, 0.2f);
        Assert.False(controller.CurrentState.IsCrossfading);
        Assert.Equal("idle", controller.CurrentState.ClipName);
        Run(controller, 0.2f);
        // Neither idle stance moves the pelvis, so it returns to its offset height of 1.
        Near(1f, World(skeleton, "pelvis").Y);
    }

    [Fact]
    public void A_crossfade_started_past_a_clips_end_leaves_the_final_pose()
    {
        var project = Fixtures.Project();
        var skeleton = SkeletonBuilder.BuildFromProject(project);
        var controller = new AnimController(skeleton);
        var attack = AnimClipCompiler.Compile("Attack", project);

        controller.Play(attack, 0.6f);
        Run(controller, 0.45f);
        // The pelvis is at 0.75 here, as the clip is at the end of crouch.
        float crouched = World(skeleton, "pelvis").Y;
        controller.CrossfadeAtTime(attack, 0.6f, 0.2f, 1f);
        // As the test name says, this crossfade starts past the clip's 0.6 s end. After only 0.1 s
        // no fade is left, and the pelvis has moved off its crouched height.
        Run(controller, 0.1f);
        Assert.False(controller.CurrentState.IsCrossfading);
        Assert.NotEqual(crouched, World(skeleton, "pelvis").Y);
    }

    [Fact]
    public void Resolves_an_attack_clips_windup_strike_and_recovery()
    {
        // attackPhases 2 : 1 : 1 is normalised by its sum of 4 to 0.5, 0.25 and 0.25. The hit
        // falls at windup + strike = 0.75. The clip's "hit" event at 0.5 does not override the
        // explicit metadata.
        var split = AttackPhaseResolver.Resolve(Fixtures.Project(), "Attack");

        Assert.True(split.FromExplicitMetadata);
        Near(0.5f, split.WindupFraction);
        Near(0.25f, split.StrikeFraction);
        Near(0.25f, split.RecoveryFraction);
        Near(0.75f, split.HitFraction);
    }

    [Fact]
    public void Validates_a_project_and_a_rig_contract()
    {
        var project = Fixtures.Project();
        Assert.Empty(ProjectDiagnostics.Validate(project));

        // An unknown parent and an unknown stance should each be reported by name.
        project.Bones.Add(new() { Name = "tail", Parent = "back" });
        project.Clips["idle"].Phases[0].Stance = "sit";
        var issues = ProjectDiagnostics.Validate(project).ToList();
        Assert.Contains(issues, i => i.Contains("'tail'") && i.Contains("'back'"));
        Assert.Contains(issues, i => i.Contains("missing stance 'sit'"));

        // The contract JSON is camelCase, so property matching ignores case. "HAND" and "attack"
        // are not reported, which shows that bone and clip lookups ignore case. Only "wing" and
        // "run" fail, in that order.
        var contract = JsonSerializer.Deserialize<AnimationRigContract>(
            """
            { "contractVersion": 1, "assetKey": "humanoid", "targetRigId": "humanoid",
              "requiredBones": ["HAND", "wing"], "requiredClips": ["attack", "run"] }
            """,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        var result = AnimationRigContractValidator.Validate(project, contract);
        Assert.False(result.IsValid);
        Assert.Equal(["missing_bone", "missing_clip"], result.Issues.Select(i => i.Code));
        Assert.Contains("wing", result.Issues[0].Message);
        Assert.Contains("run", result.Issues[1].Message);
    }

    [Fact]
    public void Imports_a_gltf_rig_with_its_bones_and_clips()
    {
        // ByName maps a rig bone name to a source glTF joint name. AutoGround is off so joint
        // heights keep their source values.
        var map = new BoneMapConfig { ByName = { ["pelvis"] = "Hips", ["spine"] = "Spine", ["hand"] = "Hand" } };
        var result = RigImporter.Import(new RigImportOptions { RiggedGltfPath = Fixtures.WaveGltf(), Map = map, AutoGround = false });
        var project = result.Project;

        // The importer adds an "origin" root above the mapped bones, and bones come out parents
        // first.
        Assert.Equal(["origin", "pelvis", "spine", "hand"], project.Bones.Select(b => b.Name));
        Assert.Equal([null, "origin", "pelvis", "spine"], project.Bones.Select(b => b.Parent));
        // The glTF model faces +z; in rig space the hand is 0.5 m forward (+x).
        var hand = project.Bones[3].Offset;
        Near(0.5f, hand[0]);
        Near(0f, hand[2]);
        Assert.Contains("rest", project.Stances.Keys);

        // The animation arrives as a clip ("wave") that ends with the hand swung down to y = 1.
        Assert.Equal(["wave"], project.Clips.Keys);
        // The last key is at 1 s. The 0.05 tolerance allows for how the importer picks the
        // duration.
        Near(1f, project.Clips["wave"].TotalDur, 0.05f);
        var skeleton = SkeletonBuilder.BuildFromProject(project);
        var controller = new AnimController(skeleton);
        controller.Play(AnimClipCompiler.Compile("wave", project), project.Clips["wave"].TotalDur);
        // Running 1.1 s passes the clip's end. The spine is then turned 90° about x, which takes
        // the hand's glTF offset (0, 0, 0.5) to (0, −0.5, 0), placing it at spine height 1.5 − 0.5
        // = 1.
        Run(controller, 1.1f);
        var end = World(skeleton, "hand");
        Near(0f, end.X, 0.01f);
        Near(1f, end.Y, 0.01f);
        Assert.Single(result.Report.Clips);
    }

    [Fact]
    public void Exports_a_project_to_glb_that_imports_back_to_the_same_bones()
    {
        var project = Fixtures.Project();
        // Every clip at rest: each bone at its offset, unrotated, at the clip's start and end.
        var baked = new BakedDocument { Bones = ["origin", "pelvis", "arm", "hand"] };
        foreach (var (name, clip) in project.Clips)
            baked.Clips.Add(new BakedClip { Name = name, Loop = clip.Loop, Duration = clip.TotalDur, Frames = [.. new[] { 0f, clip.TotalDur }.Select(s =>
                new BakedFrame { Seconds = s, Local = project.Bones.ToDictionary(b => b.Name, b => new[] { b.Offset[0], b.Offset[1], b.Offset[2], 0f, 0f, 0f, 1f }) })] });
        var glb = GltfExporter.ExportGlb(project, baked);
        var path = Path.Combine(Fixtures.TempDir(), "rig.glb");
        File.WriteAllBytes(path, glb);

        // The raw GLB bytes are decoded as UTF-8. The JSON chunk is plain text inside the binary,
        // so the asset header is found.
        Assert.Contains("\"asset\":{\"version\":\"2.0\"", Encoding.UTF8.GetString(glb));
        var document = GltfReader.Load(path).Document;
        // Animations keep the project's clip order.
        Assert.Equal(["idle", "Attack"], document.Animations!.Select(a => a.Name));

        // Forward is declared as +x, and every bone except origin maps to itself. Origin is left
        // out because the importer adds its own, as in the earlier test.
        var map = new BoneMapConfig { ForwardAxis = "+x" };
        foreach (var bone in project.Bones.Where(b => b.Name != "origin"))
            map.ByName[bone.Name] = bone.Name;
        var back = RigImporter.Import(new RigImportOptions { RiggedGltfPath = path, Map = map, AutoGround = false }).Project;

        // Sorting by name and rounding to 4 decimals keeps bone order and float noise out of the
        // comparison.
        string Describe(IEnumerable<CrossBone.Core.Models.BoneDefinition> bones) => string.Join("; ", bones.OrderBy(b => b.Name)
            .Select(b => $"{b.Name}<{b.Parent}>[{string.Join(",", b.Offset.Select(v => MathF.Round(v, 4)))}]"));
        Assert.Equal(Describe(project.Bones), Describe(back.Bones));
        // Only the set of clip names is compared, not their order.
        Assert.Equal(["Attack", "idle"], back.Clips.Keys.Order());
    }
}
