/*
 * Pins down edge-case rules of CrossBone core. It covers which exceptions LoadFile lets through,
 * parent cycles, legacy Euler migration, stance keys that spell a side differently, and fallbacks
 * for attack timing and attachments. It also covers bone and clip map options on glTF import,
 * grounding, keyframe reduction, structural humanoid classification and glTF accessor decoding.
 * Each test builds its own project or glTF through Fixtures and checks results with the helpers
 * imported from JobTests.
 */
using System.Text.Json;
using CrossBone.Core.Animation;
using CrossBone.Core.AnimationContracts;
using CrossBone.Core.Interop;
using CrossBone.Core.Interop.Gltf;
using CrossBone.Core.Math;
using CrossBone.Core.Models;
using CrossBone.Core.Serialization;
using CrossBone.Core.Validation;
using static CrossBoneSpecs.JobTests;

namespace CrossBoneSpecs;

public class RuleTests
{
    [Fact]
    public void LoadFile_throws_only_the_exceptions_the_game_catches()
    {
        // A missing file gives an IOException subtype, and truncated JSON a JsonException subtype.
        // A literal null document must give exactly InvalidDataException, since Assert.Throws does
        // not accept subclasses.
        Assert.IsAssignableFrom<IOException>(Record.Exception(() => CrossBoneJson.LoadFile(Path.Combine(Fixtures.TempDir(), "none.json"))));
        Assert.IsAssignableFrom<JsonException>(Record.Exception(() => CrossBoneJson.LoadFile(Fixtures.WriteProject("{ \"bones\": ["))));
        Assert.Throws<InvalidDataException>(() => CrossBoneJson.LoadFile(Fixtures.WriteProject("null")));
    }

    [Fact]
    public void A_parent_cycle_is_reported_and_still_builds_a_skeleton()
    {
        // a and b are each other's parent, and c hangs off b.
        var project = new CrossBoneProject
        {
            Bones = [new() { Name = "a", Parent = "b" }, new() { Name = "b", Parent = "a", Offset = [0, 1, 0] }, new() { Name = "c", Parent = "b", Offset = [1, 0, 0] }],
        };
        var issues = ProjectDiagnostics.Validate(project).ToList();
        // Both bones in the loop are reported, one issue each.
        Assert.Equal(2, issues.Count(i => i.Contains("parent cycle")));

        // All three bones still come out in declaration order. c ends at (1, 1): b's offset (0, 1,
        // 0) plus c's (1, 0, 0).
        var pose = SkeletonBuilder.BuildFromProject(project).GetWorldPose();
        Assert.Equal(["a", "b", "c"], pose.Select(b => b.Name));
        Near(1f, pose[2].WorldPosition.X);
        Near(1f, pose[2].WorldPosition.Y);
    }

    [Fact]
    public void Legacy_zyx_projects_compile_to_the_same_rotations_once_migrated()
    {
        var project = Fixtures.Project();
        project.Stances["raise"].D3["arm"] = new BoneRotation3D { X = 30, Y = 40, Z = 50 };
        // The expected rotation applies the angles in x, y, z order.
        var expected = Quaternion.FromEulerXyz(30, 40, 50);

        LegacyEulerCompat.ConvertProjectCurrentToLegacy(project);
        Assert.Equal(1, project.FormatVersion);
        // Conversion to the legacy format rewrites the stored angles, so Y no longer reads 40.
        Assert.NotEqual(40f, project.Stances["raise"].D3["arm"].Y, 2);

        // Compile is the only call in the loop, and afterwards the format version is current
        // again, so compiling migrates the project. The second pass checks that the data, once
        // migrated, gives the same rotation and is not converted a second time.
        for (int pass = 0; pass < 2; pass++)
        {
            var rotation = AnimClipCompiler.Compile("Attack", project).Phases[0].Pose["arm"].Rotation;
            Near(0f, KeyframeReducer.AngleDegrees(expected, rotation), 0.01f);
        }
        Assert.Equal(CrossBoneProject.CurrentFormatVersion, project.FormatVersion);
        // Migration keeps the clips in their original order.
        Assert.Equal(["idle", "Attack"], project.Clips.Keys);
    }

    [Fact]
    public void Stance_keys_spelling_a_side_differently_are_renamed_to_the_bone()
    {
        // "Hand.L" and "RightHand" do not match any bone name exactly. "torso" does.
        var project = new CrossBoneProject
        {
            Bones = [new() { Name = "l_hand" }, new() { Name = "r_hand" }, new() { Name = "torso" }],
            Stances = { ["s"] = new StanceData { D3 = { ["Hand.L"] = new() { Z = 10 }, ["RightHand"] = new() { Z = 20 }, ["torso"] = new() } } },
            Clips = { ["c"] = new ClipData { Phases = [new() { Stance = "s", Fraction = 1 }] } },
        };
        var pose = AnimClipCompiler.Compile("c", project).Phases[0].Pose;
        Assert.Equal(["l_hand", "r_hand", "torso"], pose.Keys.Order());
        // A 10° turn about z gives a quaternion z of sin 5°.
        Near(MathF.Sin(5f * MathF.PI / 180f), pose["l_hand"].Rotation.Z);
    }

    [Fact]
    public void Attack_timing_falls_back_to_the_hit_event_then_the_phase_layout_then_defaults()
    {
        // The phase fractions 0.2, 0.3, 0.1 and 0.4 add up to 1. Their cumulative ends are 0.2,
        // 0.5, 0.6 and 1.0.
        ClipData Clip(Dictionary<string, float>? events) => new()
        {
            Events = events,
            Phases = new[] { 0.2f, 0.3f, 0.1f, 0.4f }.Select(f => new PhaseData { Stance = "s", Fraction = f }).ToList(),
        };
        // The expected split lines up with those ends. Windup 0.5 ends at the hit, strike 0.1 runs
        // to the 0.6 boundary, and recovery takes the remaining 0.4.
        var fromHit = AttackPhaseResolver.Resolve(Clip(new() { ["hit"] = 0.5f }));
        Assert.Equal((0.5f, 0.1f, 0.4f, 0.5f), (MathF.Round(fromHit.WindupFraction, 4), MathF.Round(fromHit.StrikeFraction, 4), MathF.Round(fromHit.RecoveryFraction, 4), fromHit.HitFraction));
        // With no events, windup and strike equal the first two phase fractions.
        var fromPhases = AttackPhaseResolver.Resolve(Clip(null));
        Assert.Equal((0.2f, 0.3f), (MathF.Round(fromPhases.WindupFraction, 4), MathF.Round(fromPhases.StrikeFraction, 4)));
        // The project lookup is exact: "attack" is not "Attack".
        Assert.Equal(0.36f, AttackPhaseResolver.Resolve(Fixtures.Project(), "attack").WindupFraction);
    }

    [Fact]
    public void Attachments_follow_the_active_stance_over_the_project_defaults()
    {
        var project = Fixtures.Project();
        // "RAISE" finds the stance "raise", so this lookup ignores case. The pelvis comes from the
        // project-wide attachments and is expected to get the "sprite-slot" type, since its entry
        // names none. The hand comes from the stance.
        var raise = EnginePoseFrameBuilder.ResolveBoneAssets(project, "RAISE").ToDictionary();
        Assert.Equal(("body", "sprite-slot"), (raise["pelvis"].AssetId, raise["pelvis"].AssetType));
        Assert.Equal(("sword", "equipment-slot"), (raise["hand"].AssetId, raise["hand"].AssetType));
        // With no stance, only the project-wide attachments remain.
        Assert.Equal(["pelvis"], EnginePoseFrameBuilder.ResolveBoneAssets(project, null).Select(e => e.Key));

        project.Clips["idle"].Phases.Clear();
        var contract = new AnimationRigContract { RequiredClips = ["idle"] };
        // A required clip with no phases gives exactly one issue.
        Assert.Equal("empty_clip", AnimationRigContractValidator.Validate(project, contract).Issues.Single().Code);
    }

    [Fact]
    public void Bone_map_synthesizes_drops_aliases_and_warns_about_missing_clips()
    {
        // Spine is dropped. The expected results show that a null synthesis entry becomes a
        // zero-offset child of origin. grip is given a one-element offset, and only its first
        // component is checked.
        var map = new BoneMapConfig
        {
            ByName = { ["pelvis"] = "Hips", ["spine"] = "Spine", ["hand"] = "Hand" },
            Drop = ["Spine"],
            Synthesize = { ["marker"] = null, ["grip"] = new SynthesizedBone { Parent = "hand", Offset = [0.1f] } },
        };
        // greet aliases wave. run names a source animation that WaveGltf does not contain, so it
        // should only produce a warning.
        var clipMap = new ClipMapConfig
        {
            Clips =
            {
                ["wave"] = new ClipMapEntry { From = "preset:wave" },
                ["greet"] = new ClipMapEntry { Alias = "wave" },
                ["run"] = new ClipMapEntry { From = "run" },
            },
        };
        var result = RigImporter.Import(new RigImportOptions { RiggedGltfPath = Fixtures.WaveGltf(), Map = map, ClipMap = clipMap, AutoGround = false });
        var bones = result.Project.Bones.ToDictionary(b => b.Name);

        Assert.Equal("origin", bones["marker"].Parent);
        Assert.Equal([0f, 0f, 0f], bones["marker"].Offset);
        Assert.Equal("hand", bones["grip"].Parent);
        Near(0.1f, bones["grip"].Offset[0]);
        // With Spine dropped the chain collapses: the hand hangs from the pelvis.
        Assert.Equal("pelvis", bones["hand"].Parent);
        Assert.Contains("Spine", result.Report.DroppedSourceJoints);

        // run is not created, and greet gets the same stance sequence as wave.
        Assert.Equal(["greet", "wave"], result.Project.Clips.Keys.Order());
        Assert.Equal(result.Project.Clips["wave"].Phases.Select(p => p.Stance), result.Project.Clips["greet"].Phases.Select(p => p.Stance));
        Assert.Contains(result.Report.Warnings, w => w.Contains("'run'") && w.Contains("expects"));
    }

    [Fact]
    public void Grounding_lifts_the_rig_onto_y0_or_warns_when_auto_ground_is_off()
    {
        var map = new BoneMapConfig { ByName = { ["pelvis"] = "Hips", ["hand"] = "Hand" } };
        // AutoGround is left at its default here. Hips is the lowest mapped joint, at y 1, while
        // the hand is at 1.5. The −1 shift puts Hips on y 0. Origin is left out of the minimum.
        var grounded = RigImporter.Import(new RigImportOptions { RiggedGltfPath = Fixtures.WaveGltf(), Map = map });
        Near(-1f, grounded.Report.Grounding!.AppliedShiftY);
        var lowest = SkeletonBuilder.BuildFromProject(grounded.Project).GetWorldPose().Where(b => b.Name != "origin").Min(b => b.WorldPosition.Y);
        Near(0f, lowest);

        var floating = RigImporter.Import(new RigImportOptions { RiggedGltfPath = Fixtures.WaveGltf(), Map = map, AutoGround = false });
        // With grounding off, no shift is applied and a warning is added instead.
        Assert.Equal(0f, floating.Report.Grounding!.AppliedShiftY);
        Assert.Contains(floating.Report.Warnings, w => w.Contains("autoGround is off"));
    }

    [Fact]
    public void Keyframe_reduction_keeps_turning_points_within_tolerance_and_budget()
    {
        // 11 frames at 10 fps span 1 s. One bone turns about z by the given degrees per frame.
        DenseClip Dense(Func<int, float> degrees) => new()
        {
            ClipName = "c", Fps = 10, FrameCount = 11,
            Tracks = [new DenseClipTrack { BoneName = "b", Rotation = Enumerable.Range(0, 11).Select(f => Quaternion.FromEulerXyz(0, 0, degrees(f))).ToArray() }],
        };
        var bones = new List<BoneDefinition> { new() { Name = "b" } };

        // A steady 6° per frame is linear from start to end, so one stance is enough.
        var steady = KeyframeReducer.Reduce(bones, Dense(f => f * 6f), new ClipReductionSettings());
        Assert.Single(steady.StanceNames);
        Near(1f, steady.Clip.TotalDur);

        // The angle rises 20° per frame to 60° at frame 3, then falls 5° per frame to 25° at frame
        // 10. The turning point at frame 3 of 10 gives a first phase fraction of 0.3.
        var swing = KeyframeReducer.Reduce(bones, Dense(f => f <= 3 ? f * 20f : 60f - (f - 3) * 5f), new ClipReductionSettings());
        Assert.True(swing.WithinTolerance);
        Assert.Equal(2, swing.StanceNames.Count);
        Near(0.3f, swing.Clip.Phases[0].Fraction);
        Near(1f, swing.Clip.Phases.Sum(p => p.Fraction));

        // With only one stance allowed, the turning point cannot be kept, so the result is
        // reported as outside tolerance.
        var starved = KeyframeReducer.Reduce(bones, Dense(f => f <= 3 ? f * 20f : 60f - (f - 3) * 5f), new ClipReductionSettings { MaxStancesPerClip = 1 });
        Assert.False(starved.WithinTolerance);
        Assert.Single(starved.StanceNames);
    }

    [Fact]
    public void Structural_classifier_maps_a_humanoid_by_shape_with_sides_from_the_model()
    {
        // Joints carry generic names. The Left chain sits at +x and the Right chain at −x.
        var joints = new List<(string Name, int Parent, float[] T)> { ("Hips", -1, [0f, 1f, 0f]) };
        int Add(string name, int parent, float x, float y, float z) { joints.Add((name, parent, [x, y, z])); return joints.Count - 1; }
        foreach (var (side, x) in new[] { ("Left", 1f), ("Right", -1f) })
        {
            int leg = Add(side + "UpLeg", 0, 0.1f * x, -0.05f, 0);
            int knee = Add(side + "Leg", leg, 0, -0.45f, 0);
            int foot = Add(side + "Foot", knee, 0, -0.45f, 0);
            Add(side + "Toe", foot, 0, -0.05f, 0.1f);
        }
        int chest = Add("Chest", Add("Spine", 0, 0, 0.2f, 0), 0, 0.3f, 0);
        Add("HeadTop", Add("Head", Add("Neck", chest, 0, 0.15f, 0), 0, 0.1f, 0), 0, 0.2f, 0);
        foreach (var (side, x) in new[] { ("Left", 1f), ("Right", -1f) })
        {
            int hand = Add(side + "Hand", Add(side + "ForeArm", Add(side + "Arm", Add(side + "Shoulder", chest, 0.05f * x, 0.1f, 0), 0.1f * x, 0, 0), 0.25f * x, 0, 0), 0.25f * x, 0, 0);
            Add(side + "Finger", hand, 0.08f * x, 0, 0);
        }
        // Only head is mapped by name, and every other target is left to the structural
        // classifier.
        var map = new BoneMapConfig { ByName = { ["head"] = "HeadTop" }, Structural = { Enabled = true } };
        var result = RigImporter.Import(new RigImportOptions { RiggedGltfPath = Fixtures.WriteGltf([.. joints]), Map = map, AutoGround = false });

        // Each report entry is keyed by target name and gives the source joint and the target
        // parent.
        var source = result.Report.BoneMap.ToDictionary(e => e.Target, e => (e.Source, e.Parent));
        Assert.Equal(("Hips", "origin"), source["pelvis"]);
        Assert.Equal(("Chest", "pelvis"), source["torso"]);
        Assert.Equal(("HeadTop", "torso"), source["head"]);
        // Each arm target is expected to take the joint one step further down the chain than its
        // name suggests, for example l_shoulder from LeftArm and r_hand from RightFinger. Knee and
        // foot are parented straight to pelvis.
        Assert.Equal(("LeftArm", "torso"), source["l_shoulder"]);
        Assert.Equal(("RightForeArm", "r_shoulder"), source["r_arm"]);
        Assert.Equal(("LeftHand", "l_arm"), source["l_frontarm"]);
        Assert.Equal(("RightFinger", "r_frontarm"), source["r_hand"]);
        Assert.Equal(("LeftLeg", "pelvis"), source["l_knee"]);
        Assert.Equal(("RightFoot", "pelvis"), source["r_foot"]);
        Assert.True(result.Report.StructuralClassifierUsed);
    }

    [Fact]
    public void Gltf_reader_honours_byte_stride_and_normalized_integers()
    {
        // The buffer is 4 inline base64 bytes. A stride of 2 means the two elements are read from
        // bytes 0 and 2, which are 255 and 51, skipping the 9s.
        var document = new GltfDocument
        {
            Buffers = [new GltfBuffer { ByteLength = 4, Uri = "data:application/octet-stream;base64," + Convert.ToBase64String([255, 9, 51, 9]) }],
            BufferViews = [new GltfBufferView { ByteLength = 4, ByteStride = 2 }],
            Accessors = [new GltfAccessor { BufferView = 0, ComponentType = 5121, Normalized = true, Count = 2, Type = "SCALAR" }],
        };
        var path = Path.Combine(Fixtures.TempDir(), "a.gltf");
        File.WriteAllText(path, JsonSerializer.Serialize(document, GltfDocument.SerializerOptions));
        Assert.Equal([1f, 0.2f], GltfReader.Load(path).ReadFloats(0));
    }
}
