/*
 * Turns one rigged glTF binary, plus optional separate animation files, into a CrossBoneProject
 * and a RigImportReport. Import checks the mode and Euler options and builds the rigged skeleton
 * graph. BuildRig then maps source joints to target bones, parents them, moves rest data into the
 * game convention and orders them parent-first. ImportClips samples each planned clip frame by
 * frame into local rotations and position deltas, reduces them with KeyframeReducer and stores
 * clips and stances, with aliases copied in a second pass. Grounding and the optional legacy Euler
 * conversion run last, on the finished project, and most problems become report warnings rather
 * than exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CrossBone.Core.Interop.Gltf;
using CrossBone.Core.Math;
using CrossBone.Core.Models;

namespace CrossBone.Core.Interop;

/// <summary>
/// The foreign-rig workflow, end to end and headless: one rigged GLB in, one .crossbone project
/// out. It builds the target skeleton from a bone map, bakes and reduces each clip, and reports
/// what it did.
/// </summary>
public static class RigImporter
{
    /// <summary>
    /// A bone that is neither a leg nor the root keeps its position channel only if some frame's
    /// delta, after forward fix and scale, is longer than 0.005 (5 mm).
    /// </summary>
    public const float PositionChannelThresholdM = 0.005f;
    /// <summary>
    /// A separately baked source gets a rest-mismatch warning only when its worst bone is more than
    /// 0.010 (10 mm) from the rigged rest position.
    /// </summary>
    private const float RestMismatchWarnM = 0.010f;
    /// <summary>
    /// Share of the lengthened clip given to the held final stance by ApplyHoldEnd, which also
    /// divides the duration by 0.9.
    /// </summary>
    private const float HoldEndFraction = 0.10f;

    /// <summary>
    /// One target bone. <see cref="SourceJoint"/> is the source skeleton's joint index for a
    /// chain bone, or -1 for a synthesized leaf. The rest data is in the game convention.
    /// </summary>
    private sealed class TargetBone
    {
        public required string Name { get; init; }
        public int SourceJoint { get; set; } = -1;
        /// <summary>
        /// Kept so the joint can be found again by name in separately loaded animation files, whose
        /// joint indices need not match the rigged file's.
        /// </summary>
        public string SourceJointName { get; set; }

        /// <summary>
        /// Null only for the synthesized origin bone; chain bones without a mapped parent fall back
        /// to the origin name.
        /// </summary>
        public string Parent { get; set; }
        /// <summary>
        /// For chain and leg bones this is RestWorld minus the parent's RestWorld; for synthesized
        /// bones it is the configured value, and RestWorld is derived from it instead.
        /// </summary>
        public Vec3 Offset { get; set; }
        public Vec3 RestWorld { get; set; }
        public BoneMapOrigin Origin { get; set; }
        /// <summary>
        /// Leg bones get an identity local rotation on every frame and always keep their position
        /// channel.
        /// </summary>
        public bool IsLeg { get; set; }
        /// <summary>
        /// The root always keeps its position channel and is the only track that StripRootXZ
        /// flattens.
        /// </summary>
        public bool IsRoot { get; set; }

        /// <summary>
        /// Only animated bones get tracks, rest-stance entries and rest-mismatch checks; origin and
        /// synthesized bones stay at rest in every frame.
        /// </summary>
        public bool Animated => SourceJoint >= 0;
    }

    private sealed class TargetRig
    {
        /// <summary>
        /// Bones and ByName are filled together through Add; the order of Bones becomes final only
        /// after OrderBonesDepthFirst.
        /// </summary>
        public List<TargetBone> Bones { get; } = [];
        public Dictionary<string, TargetBone> ByName { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stays empty until OrderBonesDepthFirst fills it in parent-first order; the project and
        /// KeyframeReducer both use this same list.
        /// </summary>
        public List<BoneDefinition> Definitions { get; } = [];
        /// <summary>
        /// Replaced by options.OriginBoneName when BuildRig creates the rig.
        /// </summary>
        public string OriginName { get; set; } = "origin";
        public string RootBoneName { get; set; } = string.Empty;
    }

    /// <summary>Imports <paramref name="options"/> and returns the project plus its report.</summary>
    public static RigImportResult Import(RigImportOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // A missing map falls back to a default BoneMapConfig, so the synthesize, drop and
        // classifier settings below always have a value.
        BoneMapConfig map = options.Map ?? new BoneMapConfig();
        // Precedence is the option, then the map, then "collapse", compared after trimming and
        // lower-casing, so " Collapse " is accepted.
        string mode = (options.Mode ?? map.Mode ?? "collapse").Trim().ToLowerInvariant();
        if (mode != "collapse")
        {
            throw new NotSupportedException(
                $"Bone-map mode '{mode}' is not implemented. Only 'collapse' exists today " +
                "(1:1 chain tables are the Track-C seam).");
        }
        ClipMapConfig clipMap = options.ClipMap;
        // Frame rate precedence: the explicit option, then the clip map, then 30.
        int fps = options.Fps ?? clipMap?.Fps ?? 30;
        ClipReductionSettings reduction = clipMap?.Reduction ?? new ClipReductionSettings();
        string eulerOut = (options.EulerOut ?? "xyz").Trim().ToLowerInvariant();
        if (eulerOut is not ("xyz" or "legacy-zyx"))
        {
            throw new InvalidDataException($"Unknown eulerOut '{options.EulerOut}'. Expected xyz|legacy-zyx.");
        }

        // The rigged graph is built once; it supplies the skeleton and can also supply animations
        // when no separate file is provided.
        var riggedGraph = SkeletonGraph.Build(GltfReader.Load(options.RiggedGltfPath));
        var report = new RigImportReport
        {
            RiggedModel = Path.GetFullPath(options.RiggedGltfPath),
            Mode = mode,
            ForwardAxis = map.ForwardAxis,
            Scale = options.Scale,
            Fps = fps,
            EulerOut = eulerOut,
            SourceJointCount = riggedGraph.Joints.Count
        };

        // BuildRig throws when nothing could be mapped, so an import without any chain bone never
        // reaches the clip stage.
        TargetRig rig = BuildRig(riggedGraph, map, options, report);
        report.BoneCount = rig.Definitions.Count;

        // Bones is the rig's Definitions list itself, already in parent-first order.
        var project = new CrossBoneProject { FormatVersion = CrossBoneProject.CurrentFormatVersion, Bones = rig.Definitions };
        // The rest stance holds one default entry per animated bone under the configured stance
        // name.
        project.Stances[options.RestStanceName] = BuildRestStance(rig);

        ImportClips(project, rig, riggedGraph, map, options, clipMap, fps, reduction, report);
        // Grounding runs after all clips exist, because it analyses the named idle clip and moves
        // the project relative to the root and origin bones.
        report.Grounding = GroundingAnalyzer.AnalyzeAndGround(
            project, options.IdleClipName, rig.RootBoneName, options.AutoGround, report.Warnings, rig.OriginName);

        // Everything before this point works in the xyz convention; the legacy conversion is
        // applied last, to the finished project.
        if (eulerOut == "legacy-zyx")
        {
            LegacyEulerCompat.ConvertProjectCurrentToLegacy(project);
        }
        return new RigImportResult { Project = project, Report = report };
    }

    private static TargetRig BuildRig(
        SkeletonGraph graph, BoneMapConfig map, RigImportOptions options, RigImportReport report)
    {
        // Rotation that turns source positions toward the configured forward axis; every rest and
        // key position below is rotated by it and then scaled.
        Quaternion forwardFix = map.ForwardFix();
        float scale = options.Scale;

        // Dropped joints, evaluated up front: they are never chosen as a parent.
        var dropped = new HashSet<int>();
        // Dropped joints are collected before any parent search, so a dropped joint is skipped
        // while walking up ancestors and its children attach to the next mapped joint above it.
        for (int i = 0; i < graph.Joints.Count; i++)
        {
            if (map.IsDropped(graph.Joints[i].Name))
            {
                dropped.Add(i);
                report.DroppedSourceJoints.Add(graph.Joints[i].Name);
            }
        }

        // --- chain targets ------------------------------------------------------------------
        var chainTargets = new Dictionary<string, (int SrcJoint, BoneMapOrigin Origin)>(StringComparer.OrdinalIgnoreCase);
        // Entries are keyed by target name without regard to case; a byName entry whose source
        // joint is missing only adds a warning.
        foreach ((string targetName, string sourcePath) in map.ByName)
        {
            int? idx = graph.FindJoint(sourcePath);
            if (idx is null)
            {
                report.Warnings.Add($"byName: '{targetName}' -> '{sourcePath}' — no such source joint; skipped.");
                continue;
            }
            chainTargets[targetName] = (idx.Value, BoneMapOrigin.ByName);
        }

        // Leg position bones from the map; the structural classifier is told which names are taken.
        var legRequests = new Dictionary<string, (int SrcJoint, string Parent, BoneMapOrigin Origin)>(StringComparer.OrdinalIgnoreCase);
        foreach ((string targetName, LegPositionBone request) in map.LegPositionBones)
        {
            if (request is null || string.IsNullOrWhiteSpace(request.SourceJoint))
            {
                report.Warnings.Add($"legPositionBones: '{targetName}' has no sourceJoint; skipped.");
                continue;
            }
            int? idx = graph.FindJoint(request.SourceJoint);
            if (idx is null)
            {
                report.Warnings.Add(
                    $"legPositionBones: '{targetName}' -> '{request.SourceJoint}' — no such source joint; " +
                    "left to the structural classifier.");
                continue;
            }
            legRequests[targetName] = (idx.Value, request.Parent, BoneMapOrigin.LegMap);
        }

        // The classifier is told which names the map already claimed; any target it still returns
        // overwrites the chain entry of the same name.
        if (map.Structural.Enabled)
        {
            report.StructuralClassifierUsed = true;
            var manualNames = chainTargets.Keys.Concat(legRequests.Keys).ToList();
            StructuralClassification result = StructuralClassifier.Classify(graph, map, manualNames);
            report.ClassifierNotes.AddRange(result.Notes);
            foreach ((string name, int joint) in result.ByTarget)
            {
                chainTargets[name] = (joint, BoneMapOrigin.Classifier);
            }
            foreach ((string name, LegPositionBone request) in result.Legs)
            {
                // A classifier leg whose source joint cannot be found is dropped without a
                // warning.
                int? idx = graph.FindJoint(request.SourceJoint);
                if (idx is not null)
                {
                    legRequests[name] = (idx.Value, request.Parent, BoneMapOrigin.Classifier);
                }
            }
        }

        // A non-empty chain map always yields at least one parentless bone below, because the
        // shallowest mapped joint has no mapped ancestor, so noParent[0] exists.
        if (chainTargets.Count == 0)
        {
            throw new InvalidDataException(
                "Nothing mapped: the bone map matched no source joints and the structural classifier " +
                "is disabled or found nothing. Check the joint names in the import report.");
        }

        // --- parents and offsets ------------------------------------------------------------
        var rig = new TargetRig { OriginName = options.OriginBoneName };
        // Joint to target name, keeping the first name enumerated per joint; when several targets
        // share a joint, only that one can serve as a parent for descendants.
        var jointToTarget = new Dictionary<int, string>();
        foreach (var (name, (joint, _)) in chainTargets)
        {
            jointToTarget.TryAdd(joint, name);
        }

        var parentOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var noParent = new List<string>();
        foreach (var (name, (joint, _)) in chainTargets)
        {
            string parent = null;
            // Walks source ancestors upward and takes the nearest mapped, non-dropped one, so
            // unmapped joints in between are collapsed away; with hips, spine, spine1, chest and
            // spine1 unmapped, chest's parent becomes the target mapped to spine.
            for (int current = graph.Joints[joint].ParentIndex; current >= 0; current = graph.Joints[current].ParentIndex)
            {
                if (!dropped.Contains(current)
                    && jointToTarget.TryGetValue(current, out string candidate)
                    && !string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase))
                {
                    parent = candidate;
                    break;
                }
            }
            parentOf[name] = parent;
            if (parent is null)
            {
                noParent.Add(name);
            }
        }

        // The parentless bone with the lowest source joint index becomes the root.
        noParent.Sort((a, b) => chainTargets[a].SrcJoint.CompareTo(chainTargets[b].SrcJoint));
        rig.RootBoneName = noParent[0];
        for (int i = 1; i < noParent.Count; i++)
        {
            parentOf[noParent[i]] = rig.RootBoneName;
            report.Warnings.Add(
                $"'{noParent[i]}' has no mapped ancestor — parented to the root bone " +
                $"'{rig.RootBoneName}' so it stays attached to the body.");
        }

        // The origin sits at world zero with zero offset; the root chain bone hangs from it, so
        // the root's offset equals its own rest world position.
        var origin = new TargetBone
        {
            Name = rig.OriginName,
            Parent = null,
            Offset = Vec3.Zero,
            RestWorld = Vec3.Zero,
            Origin = BoneMapOrigin.Synthesized
        };
        Add(rig, origin);

        // Shallower bones come first, so each bone's parent is already in ByName when its offset
        // is computed below; equal depths are ordered by name for a stable result.
        foreach (string name in OrderByDepth(chainTargets.Keys, parentOf))
        {
            var (joint, boneOrigin) = chainTargets[name];
            var bone = new TargetBone
            {
                Name = name,
                SourceJoint = joint,
                SourceJointName = graph.Joints[joint].Name,
                Parent = parentOf[name] ?? rig.OriginName,
                Origin = boneOrigin,
                IsRoot = string.Equals(name, rig.RootBoneName, StringComparison.OrdinalIgnoreCase)
            };
            // Rotate first, then scale; the offset is the difference of two positions treated this
            // way, so it is in the game convention too.
            bone.RestWorld = forwardFix.Rotate(graph.Joints[joint].RestWorldPosition) * scale;
            bone.Offset = bone.RestWorld - rig.ByName[bone.Parent].RestWorld;
            Add(rig, bone);
        }

        foreach (var (name, (joint, parentName, boneOrigin)) in legRequests)
        {
            // Leg bones default to the root bone as parent; a parent that is neither a chain bone
            // nor an earlier leg bone falls back to the root with a warning.
            string parent = parentName ?? rig.RootBoneName;
            if (!rig.ByName.ContainsKey(parent))
            {
                report.Warnings.Add(
                    $"legPositionBones: '{name}' wants parent '{parent}', which is not a mapped bone; " +
                    $"re-parented to '{rig.RootBoneName}'.");
                parent = rig.RootBoneName;
            }
            if (rig.ByName.ContainsKey(name))
            {
                // A chain bone wins over a leg entry of the same name — never import one bone twice.
                report.Warnings.Add($"legPositionBones: '{name}' is already a chain bone; leg entry ignored.");
                continue;
            }
            var bone = new TargetBone
            {
                Name = name,
                SourceJoint = joint,
                SourceJointName = graph.Joints[joint].Name,
                Parent = parent,
                Origin = boneOrigin,
                IsLeg = true
            };
            bone.RestWorld = forwardFix.Rotate(graph.Joints[joint].RestWorldPosition) * scale;
            bone.Offset = bone.RestWorld - rig.ByName[parent].RestWorld;
            Add(rig, bone);
        }

        // Synthesized bones come last and can hang from any chain or leg bone; a name already in
        // use or equal to the origin name is skipped without a warning.
        foreach (var (name, synth) in map.Synthesize)
        {
            if (string.Equals(name, rig.OriginName, StringComparison.OrdinalIgnoreCase)
                || rig.ByName.ContainsKey(name))
            {
                continue; // an existing/origin bone wins; synthesis never duplicates
            }
            string parent = synth?.Parent;
            if (string.IsNullOrWhiteSpace(parent))
            {
                parent = rig.OriginName;
            }
            if (!rig.ByName.TryGetValue(parent, out TargetBone parentBone))
            {
                report.Warnings.Add($"synthesize: '{name}' wants parent '{parent}', which was not mapped; skipped.");
                continue;
            }
            (float x, float y, float z) = synth?.Resolve() ?? (0f, 0f, 0f);
            var bone = new TargetBone
            {
                Name = name,
                Parent = parent,
                Offset = new Vec3(x, y, z),
                Origin = BoneMapOrigin.Synthesized
            };
            // Rest world position is derived from the parent, the reverse of how chain and leg
            // bones get their offsets.
            bone.RestWorld = parentBone.RestWorld + bone.Offset;
            Add(rig, bone);
        }

        OrderBonesDepthFirst(rig);

        // A source joint counts as unmapped when no animated bone uses it and it was not dropped.
        var imported = new HashSet<int>(rig.Bones.Where(b => b.Animated).Select(b => b.SourceJoint));
        for (int i = 0; i < graph.Joints.Count; i++)
        {
            if (!imported.Contains(i) && !dropped.Contains(i))
            {
                report.UnmappedSourceJoints.Add(graph.Joints[i].Name);
            }
        }
        // PositionDriven follows the same rule that BuildDenseClip uses to keep a position channel
        // unconditionally: leg or root.
        foreach (TargetBone bone in rig.Bones)
        {
            report.BoneMap.Add(new BoneMapReportEntry
            {
                Target = bone.Name,
                Source = bone.SourceJointName,
                Parent = bone.Parent,
                Origin = bone.Origin.ToString().ToLowerInvariant(),
                Offset = [bone.Offset.X, bone.Offset.Y, bone.Offset.Z],
                PositionDriven = bone.IsLeg || bone.IsRoot
            });
        }
        return rig;
    }

    /// <summary>
    /// Keeps the list and the name index in step; callers check ByName for the name before adding,
    /// so a name is not added twice.
    /// </summary>
    private static void Add(TargetRig rig, TargetBone bone)
    {
        rig.Bones.Add(bone);
        rig.ByName[bone.Name] = bone;
    }

    /// <summary>
    /// Depth is the number of parentOf hops until a null or missing parent: the root scores 0, a
    /// bone under it 1, and a bone below that 2.
    /// </summary>
    private static IEnumerable<string> OrderByDepth(IEnumerable<string> targets, Dictionary<string, string> parentOf) =>
        targets.OrderBy(name =>
        {
            int depth = 0;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string current = name;
            while (current is not null && parentOf.TryGetValue(current, out string parent) && parent is not null)
            {
                // A name seen twice ends the walk, so a cyclic parentOf map still yields a finite
                // depth.
                if (!seen.Add(current))
                {
                    break; // defensive: never spin on a cyclic map
                }
                depth++;
                current = parent;
            }
            return depth;
        }).ThenBy(name => name, StringComparer.Ordinal);

    /// <summary>
    /// A parent precedes its children: the flat list is rebuilt depth-first (siblings in list
    /// order — deterministic).
    /// </summary>
    private static void OrderBonesDepthFirst(TargetRig rig)
    {
        // Children are grouped by parent name in the current list order, so siblings keep that
        // order in the result.
        var childrenOf = new Dictionary<string, List<TargetBone>>(StringComparer.OrdinalIgnoreCase);
        foreach (TargetBone bone in rig.Bones)
        {
            if (bone.Parent is not null)
            {
                if (!childrenOf.TryGetValue(bone.Parent, out List<TargetBone> siblings))
                {
                    siblings = [];
                    childrenOf[bone.Parent] = siblings;
                }
                siblings.Add(bone);
            }
        }

        var ordered = new List<TargetBone>(rig.Bones.Count);
        // Pre-order visit: a bone is written before any of its children, so each definition's
        // parent appears earlier in the list.
        void Visit(TargetBone bone)
        {
            ordered.Add(bone);
            if (childrenOf.TryGetValue(bone.Name, out List<TargetBone> kids))
            {
                foreach (TargetBone child in kids)
                {
                    Visit(child);
                }
            }
        }
        // The origin is the only bone BuildRig creates with a null parent, so the walk normally
        // starts from it alone.
        foreach (TargetBone root in rig.Bones.Where(b => b.Parent is null))
        {
            Visit(root);
        }
        // Anything a cyclic map orphaned still ships, in its old order.
        foreach (TargetBone bone in rig.Bones.Where(b => !ordered.Contains(b)))
        {
            ordered.Add(bone);
        }

        rig.Bones.Clear();
        rig.Bones.AddRange(ordered);
        // Definitions are rebuilt from the reordered bones so that their order matches Bones
        // exactly.
        rig.Definitions.Clear();
        foreach (TargetBone bone in ordered)
        {
            rig.Definitions.Add(new BoneDefinition
            {
                Name = bone.Name,
                Parent = bone.Parent,
                Offset = [bone.Offset.X, bone.Offset.Y, bone.Offset.Z]
            });
        }
    }

    private static StanceData BuildRestStance(TargetRig rig)
    {
        var stance = new StanceData();
        // Only animated bones get an entry; origin and synthesized bones have none in the rest
        // stance.
        foreach (TargetBone bone in rig.Bones.Where(b => b.Animated))
        {
            stance.D3[bone.Name] = new BoneRotation3D();
        }
        return stance;
    }

    private static void ImportClips(
        CrossBoneProject project, TargetRig rig, SkeletonGraph riggedGraph, BoneMapConfig map,
        RigImportOptions options, ClipMapConfig clipMap, int fps, ClipReductionSettings reduction,
        RigImportReport report)
    {
        // Each separate animation file is loaded and built only once, however many clips draw from
        // it.
        var sourceCache = new Dictionary<string, SkeletonGraph>(StringComparer.OrdinalIgnoreCase);
        // Keyed by the source's Origin label, so each separate source gets one rest-mismatch
        // check.
        var checkedRestSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        List<(string Name, ClipMapEntry Entry)> plan;
        // A clip map gives the plan exactly; without one, DefaultPlan collects everything
        // available.
        if (clipMap is not null)
        {
            plan = clipMap.Clips.Select(pair => (pair.Key, pair.Value)).ToList();
        }
        else
        {
            // No clip map: take every provided animation source plus every animation in the rigged file.
            plan = DefaultPlan(options, riggedGraph);
        }

        // Holds only first-pass results; the alias pass reads stance counts and errors from here.
        var imported = new Dictionary<string, ReducedClip>(StringComparer.OrdinalIgnoreCase);
        foreach ((string clipName, ClipMapEntry entry) in plan)
        {
            // Aliases are skipped here because the clip they name may appear later in the plan.
            if (!string.IsNullOrWhiteSpace(entry.Alias))
            {
                continue; // second pass
            }

            SourceAnimation source = ResolveAnimation(entry, options, riggedGraph, sourceCache, report);
            // A missing source never aborts the import; the warning only differs by whether the
            // clip is optional.
            if (source is null)
            {
                string message = $"clip '{clipName}': no source for '{entry.From}'.";
                if (!entry.Optional)
                {
                    report.Warnings.Add(message + " The game expects this clip.");
                }
                else
                {
                    report.Warnings.Add(message + " Marked optional — skipped.");
                }
                continue;
            }

            WarnOnRestMismatch(rig, riggedGraph, source, map, options, checkedRestSources, report);

            DenseClip dense = BuildDenseClip(rig, riggedGraph, source, map, options, clipName, entry, fps);
            // Reduction uses the rig's ordered definitions, and its stances are merged into the
            // project, where a stance with the same name replaces the earlier one.
            ReducedClip reduced = KeyframeReducer.Reduce(rig.Definitions, dense, reduction);
            imported[clipName] = reduced;
            foreach (var (stanceName, stance) in reduced.Stances)
            {
                project.Stances[stanceName] = stance;
            }

            ClipData clip = reduced.Clip;
            if (entry.HoldEnd)
            {
                if (clip.Loop)
                {
                    report.Warnings.Add($"clip '{clipName}': holdEnd is meaningless on a loop clip; ignored.");
                }
                else
                {
                    // The held stance is the reduced clip's last stance name, so the hold repeats
                    // the final pose.
                    ApplyHoldEnd(clip, reduced.StanceNames[^1]);
                }
            }
            // A zero or negative time scale counts as 1; the scale applies after hold-end, so a 2
            // s clip with holdEnd becomes about 2.222 s, and with timeScale 0.5 about 1.111 s.
            float timeScale = entry.TimeScale > 0f ? entry.TimeScale : 1f;
            clip.TotalDur *= timeScale;
            project.Clips[clipName] = clip;

            (float seamAngle, float seamMeters) = LoopSeam(dense);
            report.Clips.Add(new ClipImportReportEntry
            {
                Name = clipName,
                Source = source.Origin,
                Loop = clip.Loop,
                DurationSeconds = clip.TotalDur,
                SourceFrames = dense.FrameCount,
                StanceCount = reduced.StanceNames.Count,
                MaxRotationErrorDeg = reduced.MaxRotationErrorDeg,
                MaxPositionErrorM = reduced.MaxPositionErrorM,
                WithinTolerance = reduced.WithinTolerance,
                StripRootXZ = options.StripRootXZ || entry.StripRootXZ,
                HoldEnd = entry.HoldEnd && !clip.Loop,
                TimeScale = timeScale,
                LoopSeamRotationDeg = seamAngle,
                LoopSeamPositionM = seamMeters
            });
            if (!reduced.WithinTolerance)
            {
                report.Warnings.Add(
                    $"clip '{clipName}': reduction hit the {reduction.MaxStancesPerClip}-stance budget with " +
                    $"{reduced.MaxRotationErrorDeg:F2}° / {reduced.MaxPositionErrorM * 1000f:F1} mm residual.");
            }
        }

        // Aliases copy their source's processed clip and share its stances.
        foreach ((string clipName, ClipMapEntry entry) in plan)
        {
            if (string.IsNullOrWhiteSpace(entry.Alias))
            {
                continue;
            }
            // Alias targets are looked up only among first-pass clips, so an alias that names
            // another alias is reported as not imported.
            if (!project.Clips.TryGetValue(entry.Alias, out ClipData source)
                || !imported.TryGetValue(entry.Alias, out ReducedClip reduced))
            {
                report.Warnings.Add($"clip '{clipName}': aliases '{entry.Alias}', which was not imported.");
                continue;
            }
            // Phases are copied into new PhaseData objects, so later changes to one clip do not
            // reach the other, while both still name the same stances.
            project.Clips[clipName] = new ClipData
            {
                Loop = source.Loop,
                TotalDur = source.TotalDur,
                Phases = source.Phases.Select(p => new PhaseData { Stance = p.Stance, Fraction = p.Fraction, Ease = p.Ease }).ToList()
            };
            report.Clips.Add(new ClipImportReportEntry
            {
                Name = clipName,
                AliasOf = entry.Alias,
                Loop = source.Loop,
                DurationSeconds = source.TotalDur,
                StanceCount = reduced.StanceNames.Count,
                MaxRotationErrorDeg = reduced.MaxRotationErrorDeg,
                MaxPositionErrorM = reduced.MaxPositionErrorM,
                WithinTolerance = reduced.WithinTolerance
            });
        }

        if (project.Clips.Count == 0)
        {
            report.Warnings.Add(
                "No animations were imported — a rigged GLB carries none by design; clips arrive as " +
                "separate retarget files. The rig itself (bones + rest stance) is complete.");
        }
    }

    private static List<(string Name, ClipMapEntry Entry)> DefaultPlan(
        RigImportOptions options, SkeletonGraph riggedGraph)
    {
        var plan = new List<(string, ClipMapEntry)>();
        // Provided animation files come first, each planned under its Preset string as both clip
        // name and source.
        foreach (RigAnimationSource source in options.Animations)
        {
            plan.Add((source.Preset, new ClipMapEntry { From = source.Preset }));
        }
        IReadOnlyList<GltfAnimation> animations = riggedGraph.Reader.Document.Animations;
        if (animations is not null)
        {
            for (int i = 0; i < animations.Count; i++)
            {
                // Unnamed animations become clip_0, clip_1 and so on, the same names
                // ResolveAnimation builds, and a name already planned is not added again.
                string name = string.IsNullOrWhiteSpace(animations[i].Name) ? $"clip_{i}" : animations[i].Name;
                if (!plan.Any(p => string.Equals(p.Item1, name, StringComparison.OrdinalIgnoreCase)))
                {
                    plan.Add((name, new ClipMapEntry { From = name }));
                }
            }
        }
        return plan;
    }

    private sealed class SourceAnimation
    {
        /// <summary>
        /// Display label used in the report and as the key of the rest-mismatch check: a file name,
        /// or the rigged file name plus '#' and the animation name.
        /// </summary>
        public required string Key { get; init; }
        public required SkeletonGraph Graph { get; init; }
        public required int AnimationIndex { get; init; }
        public required float Duration { get; init; }
        public required string Origin { get; init; }
    }

    private static SourceAnimation ResolveAnimation(
        ClipMapEntry entry, RigImportOptions options, SkeletonGraph riggedGraph,
        Dictionary<string, SkeletonGraph> cache, RigImportReport report)
    {
        // An entry without a preset id has no source, and the caller reports it as missing.
        string presetId = entry.PresetId;
        if (string.IsNullOrWhiteSpace(presetId))
        {
            return null;
        }

        // Provided files are matched after stripping any preset prefix from their Preset, and they
        // take priority over the rigged file's own animations.
        RigAnimationSource provided = options.Animations.FirstOrDefault(
            a => string.Equals(StripPresetPrefix(a.Preset), presetId, StringComparison.OrdinalIgnoreCase));
        if (provided is not null)
        {
            // A provided file that does not exist returns null right away; the rigged file's
            // animations are not searched then.
            if (!File.Exists(provided.Path))
            {
                report.Warnings.Add($"animation file '{provided.Path}' does not exist.");
                return null;
            }
            if (!cache.TryGetValue(provided.Path, out SkeletonGraph graph))
            {
                graph = SkeletonGraph.Build(GltfReader.Load(provided.Path));
                cache[provided.Path] = graph;
            }
            IReadOnlyList<GltfAnimation> animations = graph.Reader.Document.Animations;
            if (animations is null || animations.Count == 0)
            {
                report.Warnings.Add($"animation file '{provided.Path}' contains no animations.");
                return null;
            }
            // Only the first animation of a provided file is used.
            return new SourceAnimation
            {
                Key = presetId,
                Graph = graph,
                AnimationIndex = 0,
                Duration = DurationOf(graph, 0),
                Origin = Path.GetFileName(provided.Path)
            };
        }

        // Otherwise look for the preset among the rigged GLB's own animations.
        IReadOnlyList<GltfAnimation> inRig = riggedGraph.Reader.Document.Animations;
        if (inRig is not null)
        {
            for (int i = 0; i < inRig.Count; i++)
            {
                string rigName = string.IsNullOrWhiteSpace(inRig[i].Name) ? $"clip_{i}" : inRig[i].Name;
                if (string.Equals(StripPresetPrefix(rigName), presetId, StringComparison.OrdinalIgnoreCase))
                {
                    return new SourceAnimation
                    {
                        Key = presetId,
                        Graph = riggedGraph,
                        AnimationIndex = i,
                        Duration = DurationOf(riggedGraph, i),
                        Origin = Path.GetFileName(options.RiggedGltfPath) + "#" + inRig[i].Name
                    };
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Drops an optional "preset:" prefix and surrounding whitespace.
    /// </summary>
    internal static string StripPresetPrefix(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }
        const string prefix = "preset:";
        // The prefix test runs before trimming, so "preset: Walk " becomes "Walk", while a leading
        // space before "preset:" keeps the prefix in the result.
        return value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? value[prefix.Length..].Trim()
            : value.Trim();
    }

    private static float DurationOf(SkeletonGraph graph, int animationIndex)
    {
        GltfAnimation animation = graph.Reader.Document.Animations[animationIndex];
        float duration = 0f;
        // Duration is the largest final key time over all samplers, taken from the last entry of
        // each time list; samplers ending at 1.2 s and 1.5 s give 1.5 s, and no keys give 0.
        foreach (GltfAnimationSampler sampler in animation.Samplers)
        {
            float[] times = graph.Reader.ReadFloats(sampler.Input);
            if (times.Length > 0)
            {
                duration = System.MathF.Max(duration, times[^1]);
            }
        }
        return duration;
    }

    /// <summary>
    /// A separately baked clip may carry a rest pose that differs from the rigged model; the
    /// largest per-bone difference is reported, never hidden.
    /// </summary>
    private static void WarnOnRestMismatch(
        TargetRig rig, SkeletonGraph riggedGraph, SourceAnimation animation, BoneMapConfig map,
        RigImportOptions options, HashSet<string> alreadyChecked, RigImportReport report)
    {
        // The rigged graph is skipped because the target rest data came from it; HashSet.Add
        // returns false for a source already checked.
        if (ReferenceEquals(animation.Graph, riggedGraph) || !alreadyChecked.Add(animation.Origin))
        {
            return; // the rigged document itself, or a source already checked
        }

        Quaternion fix = map.ForwardFix();
        float worst = 0f;
        string worstBone = string.Empty;
        foreach (TargetBone bone in rig.Bones.Where(b => b.Animated))
        {
            int? local = animation.Graph.FindJoint(bone.SourceJointName);
            if (local is null)
            {
                report.Warnings.Add(
                    $"'{animation.Origin}' has no joint '{bone.SourceJointName}' — '{bone.Name}' holds its rest pose there.");
                continue;
            }
            // The source joint's rest position gets the same forward fix and scale as the target,
            // so a worst distance of 0.014 is reported as 14 mm while 0.008 stays silent.
            float distance = (fix.Rotate(animation.Graph.Joints[local.Value].RestWorldPosition) * options.Scale - bone.RestWorld).Length();
            if (distance > worst)
            {
                worst = distance;
                worstBone = bone.Name;
            }
        }
        if (worst > RestMismatchWarnM)
        {
            report.Warnings.Add(
                $"'{animation.Origin}' rest pose differs from the rigged model by up to {worst * 1000f:F0} mm " +
                $"(worst: '{worstBone}'); imported clips will carry that offset.");
        }
    }

    private static DenseClip BuildDenseClip(
        TargetRig rig, SkeletonGraph riggedGraph, SourceAnimation animation, BoneMapConfig map,
        RigImportOptions options, string clipName, ClipMapEntry entry, int fps)
    {
        Quaternion forwardFix = map.ForwardFix();
        Quaternion forwardFixInv = forwardFix.Conjugated();
        float scale = options.Scale;
        bool stripRootXZ = options.StripRootXZ || entry.StripRootXZ;

        // One frame per 1/fps plus the end frame, kept between 2 and 1024: 1.5 s at 30 fps gives
        // 46 frames 1/30 s apart, 60 s is capped at 1024 frames, and 0 s gives two frames both at
        // time 0.
        int frameCount = System.Math.Clamp((int)System.MathF.Round(fps * animation.Duration) + 1, 2, 1024);
        float interval = animation.Duration / (frameCount - 1);

        List<TargetBone> animated = rig.Bones.Where(b => b.Animated).ToList();
        // Joint indices are looked up by name in the animation's own graph, since a separate file
        // can order joints differently; -1 makes the bone hold its rest pose.
        var jointCache = new int[rig.Bones.Count];          // per-target-bone source joint, -1 = rest
        var targetIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < rig.Bones.Count; i++)
        {
            jointCache[i] = -1;
        }
        for (int i = 0; i < rig.Bones.Count; i++)
        {
            targetIndex[rig.Bones[i].Name] = i;
            if (rig.Bones[i].Animated)
            {
                jointCache[i] = animation.Graph.FindJoint(rig.Bones[i].SourceJointName) ?? -1;
            }
        }

        var localRotations = new Dictionary<string, Quaternion[]>(StringComparer.Ordinal);
        var positionDeltas = new Dictionary<string, Vec3[]>(StringComparer.Ordinal);
        foreach (TargetBone bone in animated)
        {
            localRotations[bone.Name] = new Quaternion[frameCount];
            positionDeltas[bone.Name] = new Vec3[frameCount];
        }

        // Per-frame buffers for every bone, animated or not, so any bone can serve as a parent in
        // the second pass.
        var frameRotations = new Quaternion[rig.Bones.Count];
        var frameWorldPositions = new Vec3[rig.Bones.Count];

        for (int frame = 0; frame < frameCount; frame++)
        {
            (Quaternion rotation, Vec3 position)[] sampled =
                animation.Graph.SampleWorldPose(animation.AnimationIndex, frame * interval);
            // The first pass fills every bone before any local value is computed, so the order of
            // parents and children in the list does not matter here.
            for (int i = 0; i < rig.Bones.Count; i++)
            {
                TargetBone bone = rig.Bones[i];
                if (!bone.Animated)
                {
                    frameRotations[i] = Quaternion.Identity;
                    frameWorldPositions[i] = bone.RestWorld;
                    continue;
                }
                int joint = jointCache[i];
                if (joint < 0)
                {
                    frameRotations[i] = Quaternion.Identity;
                    frameWorldPositions[i] = bone.RestWorld;
                    continue;
                }
                Quaternion restWorldRotation = animation.Graph.Joints[joint].RestWorldRotation;
                (Quaternion keyWorldRotation, Vec3 keyWorldPosition) = sampled[joint];
                // R_new = g ∘ W ∘ R⁰⁻¹ ∘ g⁻¹ — the rig-wide basis change.
                frameRotations[i] = (forwardFix * keyWorldRotation * restWorldRotation.Conjugated() * forwardFixInv).Normalized();
                frameWorldPositions[i] = forwardFix.Rotate(keyWorldPosition) * scale;
            }

            foreach (TargetBone bone in animated)
            {
                int index = targetIndex[bone.Name];
                // A bone under the origin uses an identity rotation at world zero as its parent,
                // matching the origin's fixed rest data.
                bool hasParent = bone.Parent is not null && !string.Equals(bone.Parent, rig.OriginName, StringComparison.OrdinalIgnoreCase);
                Quaternion parentWorldRotation = hasParent ? frameRotations[targetIndex[bone.Parent]] : Quaternion.Identity;
                Vec3 parentWorldPosition = hasParent ? frameWorldPositions[targetIndex[bone.Parent]] : Vec3.Zero;

                // Legs are driven purely by position, so their rotation channel stays the
                // identity.
                localRotations[bone.Name][frame] = bone.IsLeg
                    ? Quaternion.Identity
                    : (parentWorldRotation.Conjugated() * frameRotations[index]).Normalized();
                // Position in the parent's frame, minus the rest offset.
                Vec3 localAfterRest = parentWorldRotation.Conjugated().Rotate(frameWorldPositions[index] - parentWorldPosition);
                // At the rest pose the parent rotation is the identity and the position difference
                // equals the offset, so the delta is zero.
                positionDeltas[bone.Name][frame] = localAfterRest - bone.Offset;
            }
        }

        // For the root track, X and Z are zeroed on every frame and only Y is kept.
        if (stripRootXZ && positionDeltas.TryGetValue(rig.RootBoneName, out Vec3[] rootTrack))
        {
            for (int frame = 0; frame < frameCount; frame++)
            {
                rootTrack[frame] = new Vec3(0f, rootTrack[frame].Y, 0f);
            }
        }

        var tracks = new List<DenseClipTrack>(animated.Count);
        foreach (TargetBone bone in animated)
        {
            Vec3[] positions = positionDeltas[bone.Name];
            // Legs and the root always keep positions; any other bone needs at least one frame
            // beyond the threshold, otherwise its position channel is null.
            bool movement = bone.IsLeg || bone.IsRoot;
            if (!movement)
            {
                foreach (Vec3 position in positions)
                {
                    if (position.Length() > PositionChannelThresholdM)
                    {
                        movement = true;
                        break;
                    }
                }
            }
            tracks.Add(new DenseClipTrack
            {
                BoneName = bone.Name,
                Rotation = localRotations[bone.Name],
                PositionDelta = movement ? positions : null
            });
        }

        return new DenseClip
        {
            ClipName = clipName,
            Loop = entry.Loop,
            Fps = fps,
            FrameCount = frameCount,
            Tracks = tracks
        };
    }

    /// <summary>
    /// The largest rotation and position difference between a clip's first and last frame,
    /// reported as the loop seam.
    /// </summary>
    private static (float Angle, float Meters) LoopSeam(DenseClip dense)
    {
        float angle = 0f;
        float meters = 0f;
        // Compares frame 0 with the last frame of every track, taking the worst rotation and the
        // worst kept position channel.
        int last = dense.FrameCount - 1;
        foreach (DenseClipTrack track in dense.Tracks)
        {
            angle = System.MathF.Max(angle, KeyframeReducer.AngleDegrees(track.Rotation[0], track.Rotation[last]));
            if (track.PositionDelta is not null)
            {
                meters = System.MathF.Max(meters, (track.PositionDelta[0] - track.PositionDelta[last]).Length());
            }
        }
        return (angle, meters);
    }

    /// <summary>
    /// holdEnd: append a final stance that copies the last one and give it HoldEndFraction of the
    /// duration, compressing the original phases into the remaining 90% — so the clip ends still
    /// at its real end pose instead of the skeleton snapping back.
    /// </summary>
    private static void ApplyHoldEnd(ClipData clip, string finalStance)
    {
        // Scaling each phase by 0.9 while dividing the duration by 0.9 keeps the original phases
        // at their absolute times: phases of 0.5 and 0.5 over 2 s become 0.45, 0.45 and 0.10 over
        // about 2.222 s, and 0.45 × 2.222 is still 1 s.
        foreach (PhaseData phase in clip.Phases)
        {
            phase.Fraction *= 1f - HoldEndFraction;
        }
        clip.Phases.Add(new PhaseData { Stance = finalStance, Fraction = HoldEndFraction, Ease = "linear" });
        clip.TotalDur /= 1f - HoldEndFraction;

        // Absorb the rounding error into the held stance.
        float sum = 0f;
        for (int i = 0; i < clip.Phases.Count - 1; i++)
        {
            sum += clip.Phases[i].Fraction;
        }
        // The held phase takes whatever the others leave after float rounding, with at least
        // 0.001, so the fractions sum to 1.
        clip.Phases[^1].Fraction = System.MathF.Max(1f - sum, 0.001f);
    }
}
