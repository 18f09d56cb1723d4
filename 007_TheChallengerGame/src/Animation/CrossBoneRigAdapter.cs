using System.Text.Json;
using CrossBone.Core.Animation;
using CrossBone.Core.AnimationContracts;
using CrossBone.Core.Models;
using CrossBone.Core.Serialization;
using CrossBone.Core.Validation;
using TheChallenger.Match;

namespace TheChallenger.Game.Animation;

/// <summary>
/// Adapts a CrossBone2D rig project into the engine-free rig sampler. One <see cref="AnimController"/> per
/// emulated unit (its own authored pose state); the catalogue of compiled clips is shared and read-only.
/// The engine never sees a CrossBone2D type — only the <see cref="RigPoseFrame"/> this returns.
/// </summary>
public sealed class CrossBoneRigAdapter
{
    private const float MaxStepSeconds = 0.08f;
    // Allows very low-FPS rendering without giving non-looping one-shots arbitrary latitude to
    // overshoot their bounded visual recovery under severe frame hitches.
    private const float MaxCatchUpSeconds = 0.5f;
    private const float GaitBlendSeconds = 0.1f;
    private const float RecoveryBlendSeconds = 0.25f;
    private const float SwingRewindToleranceSeconds = 0.05f;

    private readonly Dictionary<int, Actor> _actors = [];
    private readonly CrossBoneProject _project;
    private readonly Dictionary<string, AnimClip> _clips;
    private readonly Dictionary<string, ClipData> _clipData;
    private readonly Dictionary<string, AttackPhaseResolution> _attackSplits;
    private bool _loggedPoseFailure;
    // Attachment metadata depends only on the runtime stance, not on the moment in the clip — resolved
    // once per stance rather than per frame.
    private readonly Dictionary<string, IReadOnlyList<RigAssetSlot>> _slotsByStance =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Per-bone parent index, aligned 1:1 with every <see cref="RigPoseFrame"/> this adapter emits.
    /// Structural rather than sampled, so it is computed once at load.
    /// </summary>
    public IReadOnlyList<int> ParentIndices { get; private set; } = [];

    public IReadOnlyList<RigAssetSlot> AssetSlots { get; private set; } = [];

    public IReadOnlyDictionary<string, int> BoneIndices { get; private set; } =
        new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<RigPoseBone> RestPose { get; private set; } = [];

    public static CrossBoneRigAdapter TryLoad(
        string projectPath,
        string? contractPath = null,
        string? expectedContractId = null)
    {
        try
        {
            if (!File.Exists(projectPath))
            {
                LoggingBootstrap.Warn(
                    $"Rig '{projectPath}' not found; units will draw as primitives.");
                return null;
            }

            var project = CrossBoneJson.LoadFile(projectPath);
            contractPath ??= Path.Combine(
                Path.GetDirectoryName(projectPath)!,
                "humanoid.contract.json");
            if (!File.Exists(contractPath))
            {
                LoggingBootstrap.Warn(
                    $"Rig contract '{contractPath}' is missing; restore the shipped contract. Units will draw as primitives.");
                return null;
            }

            var contractJson = File.ReadAllText(contractPath);
            var contract = JsonSerializer.Deserialize<AnimationRigContract>(
                contractJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new InvalidDataException("The rig contract deserialized to null.");
            var validation = AnimationRigContractValidator.Validate(project, contract);
            // Identity checks sit on top of the contract validator: version must be 1, the asset
            // key must equal the target rig id, and it must match the caller's expected id when
            // one is given.
            if (contract.ContractVersion != 1
                || !string.Equals(contract.AssetKey, contract.TargetRigId, StringComparison.Ordinal)
                || expectedContractId is not null
                    && !string.Equals(contract.AssetKey, expectedContractId, StringComparison.Ordinal))
            {
                validation.Issues.Add(new AnimationContractIssue(
                    "contract_identity_mismatch",
                    "$",
                    $"Expected {expectedContractId ?? contract.AssetKey} contract version 1."));
            }
            if (!validation.IsValid)
            {
                // Only the first issue is reported in detail; the total count shows how many more
                // exist.
                var first = validation.Issues[0];
                LoggingBootstrap.Warn(
                    $"Rig '{projectPath}' does not satisfy '{contractPath}': {first.Code} at {first.Path}: {first.Message} ({validation.Issues.Count} issue(s)). Units will draw as primitives.");
                return null;
            }

            var template = SkeletonBuilder.BuildFromProject(project);

            var clips = new Dictionary<string, AnimClip>(StringComparer.OrdinalIgnoreCase);
            var clipData = new Dictionary<string, ClipData>(StringComparer.OrdinalIgnoreCase);
            var attackSplits = new Dictionary<string, AttackPhaseResolution>(StringComparer.OrdinalIgnoreCase);
            foreach (var (clipId, clip) in project.Clips)
            {
                clips[clipId] = AnimClipCompiler.Compile(clipId, project);
                clipData[clipId] = clip;
                // Only non-looping clips get attack phase splits; looping clips are never driven
                // by the swing timeline.
                if (clip.Loop)
                {
                    continue;
                }

                attackSplits[clipId] = AttackPhaseResolver.Resolve(clip);
            }
            // Clips are compiled before this check, so a compile failure on any clip aborts the
            // load through the catch below.
            if (clips.Count == 0)
            {
                LoggingBootstrap.Warn(
                    $"Rig '{projectPath}' defines no clips; units will draw as primitives.");
                return null;
            }

            foreach (var diagnostic in ProjectDiagnostics.Validate(project))
            {
                LoggingBootstrap.Warn($"Rig '{projectPath}': {diagnostic}");
            }

            // Derive the footprint from where the rig's bones actually sit in world space, so the visual
            // scale is a pure property of the authored art and works for any high-resolution source.
            var pose = template.GetWorldPose();
            var minX = float.PositiveInfinity;
            var maxX = float.NegativeInfinity;
            var minY = float.PositiveInfinity;
            var maxY = float.NegativeInfinity;
            foreach (var bone in pose)
            {
                minX = MathF.Min(minX, bone.WorldPosition.X);
                maxX = MathF.Max(maxX, bone.WorldPosition.X);
                minY = MathF.Min(minY, bone.WorldPosition.Y);
                maxY = MathF.Max(maxY, bone.WorldPosition.Y);
            }

            // The larger of width and height is used, floored at 0.01 so a rig with every bone at
            // one point never causes a division by zero in the consumer.
            var span = MathF.Max(maxX - minX, maxY - minY);
            return new CrossBoneRigAdapter(
                project,
                clips,
                clipData,
                attackSplits,
                MathF.Max(span, 0.01f),
                contract.AssetKey)
            {
                ParentIndices = ResolveParents(pose),
                AssetSlots = ResolveAssetSlots(project, pose),
                BoneIndices = ResolveBoneIndices(pose),
                RestPose = ToPoseBones(pose),
            };
        }
        catch (Exception exception) when (exception is IOException
            or InvalidDataException or KeyNotFoundException or JsonException)
        {
            LoggingBootstrap.Warn(
                $"Rig '{projectPath}' failed to load ({exception.Message}); units will draw as primitives.");
            return null;
        }
    }

    public bool TryGetAttackSplit(string clipName, out RigAttackSplit split)
    {
        if (_attackSplits.TryGetValue(clipName, out var resolved))
        {
            split = new RigAttackSplit(
                resolved.WindupFraction,
                resolved.StrikeFraction,
                resolved.RecoveryFraction);
            return true;
        }

        split = default;
        return false;
    }

    private CrossBoneRigAdapter(
        CrossBoneProject project,
        Dictionary<string, AnimClip> clips,
        Dictionary<string, ClipData> clipData,
        Dictionary<string, AttackPhaseResolution> attackSplits,
        float restSpanMetres,
        string contractId)
    {
        _project = project;
        _clips = clips;
        _clipData = clipData;
        _attackSplits = attackSplits;
        RestSpanMetres = restSpanMetres;
        ContractId = contractId;
    }

    /// <summary>
    /// The largest horizontal or vertical world extent of the rest pose, in CrossBone2D world units. The
    /// consumer divides its desired on-screen size by this to render the art at a true 1:1 metre scale.
    /// </summary>
    public float RestSpanMetres { get; }

    public string ContractId { get; }

    /// <summary>Every clip authored in the rig (e.g. "idle", "attack", "dash").</summary>
    public IReadOnlyCollection<string> ClipNames => _clips.Keys;

    /// <summary>How many actors are currently tracked (for the headless determinism assertions).</summary>
    public int TrackedActorCount => _actors.Count;

    public IEnumerable<int> TrackedActorIds => _actors.Keys;

    /// <summary>
    /// Poses one actor's rig. A swing pins playback to its strike-relative timeline through its own
    /// controller; non-
    /// attacking states keep their authored clips and their normal engine pose timeline.
    /// </summary>
    public RigPoseFrame TryPose(int actorId, RigPlaybackRequest request, float deltaSeconds)
    {
        var stateName = request.ClipName;
        if (!_clips.TryGetValue(stateName, out var compiled))
        {
            return null;
        }

        if (!_actors.TryGetValue(actorId, out var actor))
        {
            // Each actor gets its own skeleton built from the project, because posing mutates it;
            // compiled clips are shared.
            var skeleton = SkeletonBuilder.BuildFromProject(_project);
            actor = new Actor(skeleton, new AnimController(skeleton));
            _actors[actorId] = actor;
        }

        try
        {
            // A missing clip entry or a non-positive authored length falls back to a 1 s duration,
            // the same rule as AuthoredDuration.
            var authored = _clipData.TryGetValue(stateName, out var data) && data.TotalDur > 0f
                ? data.TotalDur
                : 1f;
            // A swing sample only drives non-looping clips that have a resolved split; a looping
            // clip requested during a swing plays on the normal clock.
            if (request.Swing is { } swing
                && _attackSplits.TryGetValue(stateName, out var split)
                && !compiled.Loop)
            {
                PlaySwing(actor, compiled, authored, swing, split);
            }
            else
            {
                PlayClock(actor, compiled, authored, deltaSeconds);
            }
            actor.LastFrame = BuildFrame(actor.Skeleton, actor.Controller);
        }
        catch (Exception exception) when (exception is KeyNotFoundException or InvalidOperationException
            or ArgumentException or InvalidDataException)
        {
            // Only the first failure is logged across all actors and clips, so a broken clip does
            // not flood the log every frame; the actor keeps its previous LastFrame, which stays
            // null if it was never posed.
            if (!_loggedPoseFailure)
            {
                _loggedPoseFailure = true;
                LoggingBootstrap.Warn(
                    $"Rig pose failed for clip '{stateName}' ({exception.Message}); holding the last pose.");
            }
        }

        return actor.LastFrame;
    }

    /// <summary>
    /// Poses a named clip at an explicit normalised time with no elapsed-time state — the contract
    /// harness's deterministic entry point (a fresh controller per call).
    /// An optional lead-in clip is sampled first and its elapsed duration consumed, letting a harness
    /// capture a blend at an exact cut frame from a completely detached controller.
    /// </summary>
    public RigPoseFrame Sample(string clipName, float normalizedTime, string leadInClip = null)
    {
        if (!_clips.TryGetValue(clipName, out var compiled))
        {
            return null;
        }

        var skeleton = SkeletonBuilder.BuildFromProject(_project);
        var controller = new AnimController(skeleton);
        // A lead-in equal to the target clip, or one not found, is skipped, and the target then
        // starts from a fresh controller with no blend.
        if (leadInClip is not null
            && !string.Equals(leadInClip, clipName, StringComparison.OrdinalIgnoreCase)
            && _clips.TryGetValue(leadInClip, out var lead))
        {
            var leadDuration = AuthoredDuration(leadInClip);
            controller.Play(lead, leadDuration);
            AdvanceExactly(controller, leadDuration);
        }

        var targetDuration = AuthoredDuration(clipName);
        controller.Play(compiled, targetDuration);
        // Looping rigs are authored as closed cycles with identical endpoints. Advancing the
        // exact controller duration makes normalized time 1.0 re-enter the loop at 0.0 instead
        // of ending one frame before the cycle closes and appearing as a one-frame return spike.
        if (compiled.Loop)
        {
            AdvanceExactly(controller, targetDuration);
        }

        // Non-finite times become 0 and the value is clamped to 0..1 before scaling, so the seek
        // never exceeds the clip length.
        AdvanceExactly(controller,
            Math.Clamp(float.IsFinite(normalizedTime) ? normalizedTime : 0f, 0f, 1f)
            * targetDuration);
        return BuildFrame(skeleton, controller);
    }

    /// <summary>The last posed frame for an actor, or null if it was never posed.</summary>
    public RigPoseFrame LastFrame(int actorId) =>
        _actors.TryGetValue(actorId, out var actor) ? actor.LastFrame : null;

    /// <summary>Drops a departed actor's controller so the dictionary tracks only live bodies.</summary>
    public void Forget(int actorId) => _actors.Remove(actorId);

    public void Clear() => _actors.Clear();

    private void PlaySwing(
        Actor actor,
        AnimClip clip,
        float authored,
        SwingSample swing,
        AttackPhaseResolution split)
    {
        // The combat stage and its progress map to a fraction of the authored clip through the
        // resolved windup, strike and recovery fractions; with a 1.2 s clip a mapped position of
        // 0.5 seeks to 0.6 s.
        var target = authored * AttackTimeline.ClipPosition(
            swing.Stage,
            swing.Progress,
            split.WindupFraction,
            split.StrikeFraction,
            split.RecoveryFraction);
        // A new swing restarts the clip from zero and seeks straight to the target: either the
        // clip changed, the combat swing id changed, or the timeline moved back by more than 50
        // ms. Smaller rewinds are treated as jitter and the pose simply holds.
        var newSwing = !ReferenceEquals(actor.Clip, clip)
            || actor.Swing != swing.Swing
            || target < actor.ElapsedSeconds - SwingRewindToleranceSeconds;
        if (newSwing)
        {
            actor.Controller.Play(clip, authored);
            AdvanceExactly(actor.Controller, target);
            actor.Clip = clip;
            actor.Swing = swing.Swing;
            actor.ElapsedSeconds = target;
            return;
        }

        // Within one swing playback only ever moves forward, so a target that is equal or slightly
        // behind leaves the controller untouched instead of re-posing backwards.
        if (target > actor.ElapsedSeconds)
        {
            AdvanceExactly(actor.Controller, target - actor.ElapsedSeconds);
            actor.ElapsedSeconds = target;
        }
    }

    private static void PlayClock(Actor actor, AnimClip clip, float duration, float deltaSeconds)
    {
        // A swing leaves Swing set, so returning to a clock-driven clip always re-enters here even
        // when the clip object is the same one the swing used.
        if (!ReferenceEquals(actor.Clip, clip) || actor.Swing is not null)
        {
            if (clip.Loop)
            {
                // Pin a looping cycle's phase to elapsed simulation time while crossfading
                // between separately authored motions. Otherwise gait frequency changes every
                // time the unit merely changes facing without changing locomotion state.
                var fromGait = actor.Clip is { Loop: true } && actor.Swing is null;
                // Only a loop-to-loop change carries over the phase, clamped to 0..1; at phase 0.4
                // and a 0.8 s target cycle the new loop starts 0.32 s in. Anything else starts the
                // new loop at its beginning.
                var gaitCycleTime = fromGait
                    ? Math.Clamp(
                        actor.Controller.CurrentState.NormalizedClipTime,
                        0f,
                        1f) * duration
                    : 0f;
                // A first pose or a gait change uses the short 0.1 s blend; leaving a one-shot or
                // a swing uses the longer 0.25 s recovery blend.
                var transition = fromGait || actor.Clip is null
                    ? GaitBlendSeconds
                    : RecoveryBlendSeconds;
                actor.Controller.CrossfadeAtTime(
                    clip,
                    duration,
                    transition,
                    gaitCycleTime);
            }
            else
            {
                // One-shots restart from their beginning with no blend.
                actor.Controller.Play(clip, duration);
            }

            actor.Clip = clip;
            actor.Swing = null;
        }
        // Runs on every call, including the call that just switched clips, so the new clip
        // advances by this frame's delta at once.
        Advance(actor.Controller, deltaSeconds);
    }

    private RigPoseFrame BuildFrame(Skeleton skeleton, AnimController controller)
    {
        var pose = skeleton.GetWorldPose();
        // A null stance maps to the empty key, so slots for the default stance are cached once
        // like any other stance.
        var stanceName = controller.CurrentState.ActiveTargetStance ?? "";
        if (!_slotsByStance.TryGetValue(stanceName, out var slots))
        {
            slots = ResolveAssetSlots(_project, pose, stanceName);
            _slotsByStance[stanceName] = slots;
        }
        return new RigPoseFrame(ToPoseBones(pose), slots, stanceName);
    }

    private float AuthoredDuration(string clipName) =>
        _clipData.TryGetValue(clipName, out var data) && data.TotalDur > 0f ? data.TotalDur : 1f;

    private static void Advance(AnimController controller, float deltaSeconds)
    {
        if (!float.IsFinite(deltaSeconds) || deltaSeconds <= 0f)
        {
            return;
        }
        // A timer hitch may catch up over several bounded steps, but may not alter the pose all at once.
        AdvanceExactly(controller, Math.Min(deltaSeconds, MaxCatchUpSeconds));
    }

    private static void AdvanceExactly(AnimController controller, float seconds)
    {
        // NaN, infinite, zero and negative durations never move the controller.
        if (!float.IsFinite(seconds) || seconds <= 0f)
        {
            return;
        }
        var remaining = seconds;
        // The epsilon stops float residue from producing one more tiny Update; a 0.5 s advance
        // becomes six 0.08 s steps and one of 0.02 s.
        while (remaining > 1e-6f)
        {
            var step = Math.Min(remaining, MaxStepSeconds);
            controller.Update(step);
            remaining -= step;
        }
    }

    private static RigPoseBone[] ToPoseBones(IReadOnlyList<BonePoseSnapshot> pose) =>
        pose.Select(bone => new RigPoseBone(
            bone.Name,
            bone.WorldPosition.X,
            bone.WorldPosition.Y,
            bone.WorldRotation.X,
            bone.WorldRotation.Y,
            bone.WorldRotation.Z,
            bone.WorldRotation.W)).ToArray();

    private static int[] ResolveParents(IReadOnlyList<BonePoseSnapshot> pose)
    {
        var indices = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < pose.Count; i++)
        {
            indices[pose[i].Name] = i;
        }
        var parents = new int[pose.Count];
        for (var i = 0; i < pose.Count; i++)
        {
            // Root bones and parents whose names are not found in the pose both map to -1.
            parents[i] = pose[i].Parent is not null && indices.TryGetValue(pose[i].Parent!, out var parent)
                ? parent : -1;
        }
        return parents;
    }

    private static IReadOnlyDictionary<string, int> ResolveBoneIndices(
        IReadOnlyList<BonePoseSnapshot> pose)
    {
        var indices = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < pose.Count; i++) indices[pose[i].Name] = i;
        return indices;
    }

    private static RigAssetSlot[] ResolveAssetSlots(
        CrossBoneProject project,
        IReadOnlyList<BonePoseSnapshot> pose,
        string? stanceName = null)
    {
        var indices = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < pose.Count; i++) indices[pose[i].Name] = i;
        // ToDictionary throws if two bones share a name ignoring case.
        var renderOrders = (project.Bones ?? []).ToDictionary(
            bone => bone.Name,
            bone => bone.RenderOrder,
            StringComparer.OrdinalIgnoreCase);
        var slots = EnginePoseFrameBuilder.ResolveBoneAssets(project, stanceName)
            .Where(entry =>
                (string.Equals(entry.Value.AssetType, "sprite-slot", StringComparison.OrdinalIgnoreCase)
                 || string.Equals(entry.Value.AssetType, "equipment-slot", StringComparison.OrdinalIgnoreCase))
                && indices.ContainsKey(entry.Key)
                && !string.IsNullOrWhiteSpace(entry.Value.AssetId))
            .Select(entry => new RigAssetSlot(
                indices[entry.Key],
                entry.Key,
                entry.Value.AssetId!,
                renderOrders.TryGetValue(entry.Key, out var order) ? order : 0,
                string.Equals(entry.Value.AssetType, "sprite-slot", StringComparison.OrdinalIgnoreCase)))
            .OrderBy(slot => slot.RenderOrder).ThenBy(slot => slot.BoneIndex).ToArray();
        // Two bones bound to the same asset id (ignoring case) make the whole resolution fail; at
        // load this turns the rig into primitives via the InvalidDataException catch.
        var duplicate = slots.GroupBy(slot => slot.AssetId, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        return duplicate is null ? slots
            : throw new InvalidDataException(
                $"Rig attachment asset id '{duplicate.Key}' is bound to more than one bone.");
    }

    private sealed class Actor(Skeleton skeleton, AnimController controller)
    {
        public Skeleton Skeleton { get; } = skeleton;
        public AnimController Controller { get; } = controller;
        public AnimClip Clip { get; set; }
        public long? Swing { get; set; }
        public float ElapsedSeconds { get; set; }
        public RigPoseFrame LastFrame { get; set; }
    }
}
