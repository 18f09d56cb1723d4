using CrossBone.Core.Math;

namespace CrossBone.Core.Animation;

/// <summary>
/// Drives timeline playback of an AnimClip against a Skeleton.
/// Each Update() call interpolates bone poses toward the current phase's target pose.
/// </summary>
public sealed class AnimController
{
    /// <summary>
    /// The timeline advances in fixed 1/60 s ticks whatever the frame dt, so phase switches and
    /// events land on the same ticks at any frame rate.
    /// </summary>
    private const float FixedDt = 1f / 60f;
    /// <summary>
    /// Phases shorter than 1 ms are passed in a single tick rather than used as a divisor.
    /// </summary>
    private const float MinPhaseDuration = 0.001f;
    /// <summary>
    /// Float drift from adding 1/60 repeatedly can leave elapsed just under the phase length. For
    /// example, after 30 ticks of a 0.5 s phase it may be about 0.49999. Ending within this margin
    /// avoids an extra tick.
    /// </summary>
    private const float PhaseEndEpsilon = 0.0001f;
    /// <summary>
    /// Limits catch-up after a long frame to 6 ticks (0.1 / (1/60)). Any time beyond that is
    /// dropped.
    /// </summary>
    private const float MaxAccumulator = 0.1f;

    private readonly Skeleton _skeleton;
    private readonly HashSet<string> _firedEvents = [];
    private AnimClip? _clip;
    private int _phaseIndex;
    private float _phaseElapsed;
    private float _duration;
    private float _accumulator;
    /// <summary>
    /// Makes PhaseProgress report 0 until the first Update after Play.
    /// </summary>
    private bool _justStarted;
    private IReadOnlyDictionary<string, BoneTarget>? _targetPose;
    private Dictionary<string, BoneTarget> _startPose = new();
    private Dictionary<string, float>? _events;
    private Dictionary<string, BoneTarget> _crossfadeFrom = new();
    private readonly List<string> _firedEventsThisUpdate = [];
    private bool _crossfading;
    private float _crossfadeDuration;
    private float _crossfadeElapsed;
    private string? _crossfadeFromStanceName;
    private float _direction = 1f;

    public float Speed { get; set; } = 1f;
    public ResolvedPlaybackState CurrentState { get; private set; } = new();
    /// <summary>True while the timeline is advancing (not paused, not complete).
    /// Remains true during crossfade between clips.</summary>
    public bool Playing { get; private set; }

    /// <summary>Fires once for each animation event as the timeline reaches it.</summary>
    public Action<string>? OnAnimEvent { get; set; }

    /// <summary>Fires when a non-looping clip reaches its final phase.</summary>
    public Action<string>? OnClipComplete { get; set; }

    public AnimController(Skeleton skeleton)
    {
        _skeleton = skeleton;
    }

    /// <summary>
    /// Start playing a clip. The skeleton will smoothly interpolate to the first phase pose.
    /// <paramref name="clip"/> must have already been compiled via AnimClipCompiler.Compile.
    /// </summary>
    public void Play(AnimClip clip, float duration)
    {
        _clip         = clip;
        _duration     = duration;
        _phaseIndex   = 0;
        _phaseElapsed = 0f;
        _accumulator  = 0f;
        // ApplyPhase captures the current bones as the start pose, so the first phase blends from
        // wherever the skeleton already is.
        _justStarted  = true;
        _direction    = 1f;
        _crossfading  = false;
        _crossfadeFromStanceName = null;
        Playing       = true;
        _firedEvents.Clear();
        _firedEventsThisUpdate.Clear();
        _events       = null;
        ApplyPhase();
        UpdateCurrentState();
    }

    /// <summary>Play with a one-shot event dictionary (event name → normalized clip time, 0..1).</summary>
    public void Play(AnimClip clip, float duration, Dictionary<string, float> events)
    {
        Play(clip, duration);
        // Assigned after Play because Play resets _events to null.
        _events = events;
    }

    /// <summary>Reverses the current playback direction without restarting the clip.</summary>
    public void Reverse()
    {
        // Only the sign flips. The accumulator and the fired-event set are kept, so events already
        // fired do not fire again when playback crosses them backwards.
        _direction = -_direction;
    }

    /// <summary>
    /// Smoothly crossfade from the current pose to the first phase of <paramref name="next"/>
    /// over <paramref name="transitionDuration"/> seconds.
    /// </summary>
    public void Crossfade(AnimClip next, float nextDuration, float transitionDuration,
        Dictionary<string, float>? events = null)
    {
        // Capture exact current pose before replacing the clip
        _crossfadeFrom = new Dictionary<string, BoneTarget>();
        foreach (var bone in _skeleton.Bones)
            _crossfadeFrom[bone.Name] = new BoneTarget(bone.LocalRotation, bone.LocalPosition);
        // Read before _clip is replaced, so this is the outgoing clip's target stance.
        _crossfadeFromStanceName = GetCurrentTargetStanceName();

        _crossfadeDuration = transitionDuration;
        _crossfadeElapsed  = 0f;
        _crossfading       = true;
        Playing            = true;

        _clip         = next;
        _duration     = nextDuration;
        _phaseIndex   = 0;
        _phaseElapsed = 0f;
        _accumulator  = 0f;
        _direction    = 1f;
        _firedEvents.Clear();
        _firedEventsThisUpdate.Clear();
        _events       = events;
        ApplyPhase();   // sets _startPose from current bones (already close to _crossfadeFrom), sets _targetPose
        UpdateCurrentState();
    }

    /// <summary>
    /// Crossfades to <paramref name="next"/> and immediately advances playback by
    /// <paramref name="startElapsed"/> seconds at unit speed, keeping the crossfade at its start.
    /// </summary>
    public void CrossfadeAtTime(AnimClip next, float nextDuration, float transitionDuration,
        float startElapsed, Dictionary<string, float>? events = null)
    {
        // While advancing, the crossfade is switched off so Step writes the pure timeline pose.
        // Speed is forced to 1 so startElapsed counts clip seconds; Crossfade has already set the
        // direction to forward.
        Crossfade(next, nextDuration, transitionDuration, events);

        if (startElapsed <= 0f)
            return;

        float savedCrossfadeElapsed = _crossfadeElapsed;
        bool savedCrossfading       = _crossfading;
        _crossfading                = false;

        float savedSpeed = Speed;
        Speed = 1f;

        // Advance through the clip at unit speed.
        float remaining = startElapsed;
        // Steps are capped so the accumulator, leftover included, stays within MaxAccumulator,
        // because AdvanceTimeline clamps anything larger and would lose the excess. For example,
        // 0.25 s runs as 0.1, 0.1, 0.05. The loop stops early if a non-looping clip finishes.
        while (remaining > 0f && Playing && _clip != null)
        {
            float step = MathF.Min(MaxAccumulator - _accumulator, remaining);
            AdvanceTimeline(step);
            remaining -= step;
        }

        ApplyPreviewPose();

        Speed    = savedSpeed;
        _crossfading        = savedCrossfading && Playing && _clip != null;
        _crossfadeElapsed   = savedCrossfadeElapsed;
        // A blend at t = 0 writes the captured pose back onto the bones. The skeleton therefore
        // still shows the outgoing pose while the timeline sits at the advanced time.
        if (_crossfading)
            ApplyCrossfadeBlend(0f);

        UpdateCurrentState();
    }

    /// <summary>Normalized progress of the current phase: 0 = just entered, 1 = about to transition to next.</summary>
    public float PhaseProgress
    {
        get
        {
            // Includes the pending accumulator, so progress moves smoothly between fixed ticks.
            if (_justStarted || _clip == null)
                return 0f;

            float phaseDuration = GetCurrentPhaseDuration();
            return phaseDuration > 0f ? MathF.Min(GetPreviewPhaseElapsed(phaseDuration) / phaseDuration, 1f) : 0f;
        }
    }

    /// <summary>Index of the phase currently playing.</summary>
    public int CurrentPhaseIndex => _phaseIndex;

    /// <summary>
    /// Called every game frame. Advances the timeline and interpolates the skeleton bone poses.
    /// </summary>
    public void Update(float dt)
    {
        // Cleared on every call, so CurrentState.FiredEvents lists only this frame's events.
        _firedEventsThisUpdate.Clear();

        if (!Playing || _clip == null)
        {
            UpdateCurrentState();
            return;
        }

        _justStarted = false;
        AdvanceTimeline(dt);

        // The clip stopped during this advance. The crossfade is dropped and the bones keep the
        // last pose written by Step.
        if (!Playing || _clip == null)
        {
            _crossfading = false;
            _crossfadeFrom.Clear();
            _crossfadeFromStanceName = null;
            UpdateCurrentState();
            return;
        }

        // ── Interpolate current timeline target ───────────────────────────────
        ApplyPreviewPose(); // sets bone.LocalRotation to held timeline pose

        // ── Crossfade: blend captured origin pose with the timeline target ────
        if (_crossfading)
        {
            // Uses raw dt, ignoring Speed and direction, so the crossfade length is in real
            // seconds.
            _crossfadeElapsed += dt;

            // A zero or negative duration ends the crossfade on the first Update. On the final
            // frame the return leaves the pure timeline pose.
            if (_crossfadeDuration <= 0f || _crossfadeElapsed >= _crossfadeDuration)
            {
                _crossfading = false;
                _crossfadeElapsed = MathF.Max(0f, _crossfadeDuration);
                _crossfadeFrom.Clear();
                _crossfadeFromStanceName = null;
                UpdateCurrentState();
                return;
            }
            else
            {
                float t = _crossfadeElapsed / _crossfadeDuration;
                ApplyCrossfadeBlend(t);
            }
        }

        UpdateCurrentState();
    }

    private void AdvanceTimeline(float dt)
    {
        // Speed and direction both fold into the accumulator's sign, so a negative Speed also
        // plays backwards.
        _accumulator += dt * Speed * _direction;
        _accumulator = System.Math.Clamp(_accumulator, -MaxAccumulator, MaxAccumulator);

        // After this loop the accumulator is in [0, FixedDt), so at most one of the two loops does
        // work per call.
        while (_accumulator >= FixedDt)
        {
            _accumulator -= FixedDt;
            Step(FixedDt, 1);
            if (!Playing || _clip == null)
            {
                // Zeroed so leftover time does not carry past completion.
                _accumulator = 0f;
                return;
            }
        }

        while (_accumulator <= -FixedDt)
        {
            _accumulator += FixedDt;
            Step(FixedDt, -1);
            if (!Playing || _clip == null)
            {
                _accumulator = 0f;
                return;
            }
        }
    }

    /// <summary>
    /// Renders the fractional time between fixed ticks, using the accumulator, so the displayed
    /// pose does not snap to the 1/60 grid.
    /// </summary>
    private void ApplyPreviewPose()
    {
        if (_clip == null)
            return;

        float phaseDuration = GetCurrentPhaseDuration();
        if (phaseDuration < MinPhaseDuration)
            return;

        float t = System.Math.Clamp(GetPreviewPhaseElapsed(phaseDuration) / phaseDuration, 0f, 1f);
        Interpolate(_clip.Phases[_phaseIndex].Ease(t));
    }

    private float GetCurrentPhaseDuration()
    {
        return _clip == null ? 0f : _clip.Phases[_phaseIndex].Fraction * _duration;
    }

    private float GetPreviewPhaseElapsed(float phaseDuration)
    {
        // Example: elapsed 0.2, accumulator 0.01 and a 0.3 s phase give 0.21. A negative
        // accumulator while reversing subtracts, and the result is clamped to the phase.
        return System.Math.Clamp(_phaseElapsed + _accumulator, 0f, phaseDuration);
    }

    /// <summary>Slerps or Lerps between the captured origin pose and the current interpolated pose using t.</summary>
    private void ApplyCrossfadeBlend(float t)
    {
        t = System.Math.Clamp(t, 0f, 1f);
        foreach (var bone in _skeleton.Bones)
        {
            // Bones missing from the captured pose blend from their own current values, which
            // leaves them unchanged.
            _crossfadeFrom.TryGetValue(bone.Name, out BoneTarget? fromTarget);

            var fromRot = fromTarget?.Rotation ?? bone.LocalRotation;
            var fromPos = fromTarget?.Position ?? bone.LocalPosition;
            var curRot = bone.LocalRotation;
            var curPos = bone.LocalPosition;

            var blendRot = Quaternion.Slerp(fromRot, curRot, t);
            var blendPos = Vec3.Lerp(fromPos, curPos, t);

            bone.ApplyPose(blendRot, blendPos);
        }
    }

    /// <summary>
    /// One fixed tick. Forward overflow carries into the next phase. In reverse, reaching 0 enters
    /// the previous phase at its end minus the overshoot.
    /// </summary>
    private void Step(float dt, int direction)
    {
        if (_clip == null)
            return;

        AnimPhase phase = _clip.Phases[_phaseIndex];
        float phaseDuration = phase.Fraction * _duration;

        // A zero-length phase is skipped without interpolating. The next ApplyPhase captures
        // unchanged bones, so that phase's pose is never shown.
        if (phaseDuration < MinPhaseDuration)
        {
            if (direction > 0)
            {
                _phaseElapsed = 0f;
                NextPhase();
            }
            else
            {
                PrevPhase();
            }

            return;
        }

        _phaseElapsed += dt * direction;

        if (direction > 0)
        {
            float t = System.Math.Clamp(_phaseElapsed / phaseDuration, 0f, 1f);
            Interpolate(phase.Ease(t));
            CheckEvents();

            if (_phaseElapsed >= phaseDuration - PhaseEndEpsilon)
            {
                // Clamped to 0 when the phase ended inside the epsilon margin, just short of its
                // length.
                float overflow = MathF.Max(_phaseElapsed - phaseDuration, 0f);
                _phaseElapsed = overflow;
                NextPhase();
            }

            return;
        }

        float reverseT = System.Math.Clamp(_phaseElapsed / phaseDuration, 0f, 1f);
        Interpolate(phase.Ease(reverseT));
        CheckEvents();

        if (_phaseElapsed <= 0f)
        {
            // Example: elapsed -0.005 when entering a 0.4 s previous phase gives 0.395.
            float overflow = -_phaseElapsed;
            PrevPhase();
            // PrevPhase may have stopped a non-looping clip at its start.
            if (Playing && _clip != null)
            {
                AnimPhase previousPhase = _clip.Phases[_phaseIndex];
                _phaseElapsed = previousPhase.Fraction * _duration - overflow;
            }
        }
    }

    /// <summary>
    /// ApplyPhase zeroes elapsed, so the overflow is saved and restored around it. Wrapping a loop
    /// clears the fired events so they fire again each cycle. A non-looping clip holds its last
    /// phase at its end, fires any remaining events, stops, and only then raises OnClipComplete.
    /// </summary>
    private void NextPhase()
    {
        if (_clip == null)
            return;

        _phaseIndex++;
        if (_phaseIndex >= _clip.Phases.Count)
        {
            if (_clip.Loop)
            {
                _phaseIndex = 0;
                _firedEvents.Clear();
            }
            else
            {
                _phaseIndex = System.Math.Max(_clip.Phases.Count - 1, 0);
                _phaseElapsed = GetCurrentPhaseDuration();
                CheckEvents();
                Playing = false;
                OnClipComplete?.Invoke(_clip.Name);
                return;
            }
        }

        float carry = _phaseElapsed;
        ApplyPhase();
        _phaseElapsed = carry;
    }

    private void PrevPhase()
    {
        // Reaching the start of a non-looping clip in reverse stops playback without raising
        // OnClipComplete. Wrapping backwards does not clear fired events.
        if (_clip == null)
            return;

        _phaseIndex--;
        if (_phaseIndex < 0)
        {
            if (_clip.Loop)
            {
                _phaseIndex = _clip.Phases.Count - 1;
            }
            else
            {
                _phaseIndex = 0;
                _phaseElapsed = 0f;
                Playing = false;
                return;
            }
        }

        ApplyPhase();
        // Entered at its end, since reverse playback counts elapsed down from the full phase
        // length.
        _phaseElapsed = _clip.Phases[_phaseIndex].Fraction * _duration;
    }

    /// <summary>
    /// Starts an interpolation toward the current phase's target pose.
    /// </summary>
    private void ApplyPhase()
    {
        // Start values come from the bones as they are now, not from the previous phase's authored
        // pose. Callers that carry time restore _phaseElapsed afterwards.
        if (_clip == null)
            return;

        _startPose = new Dictionary<string, BoneTarget>();
        foreach (var bone in _skeleton.Bones)
            _startPose[bone.Name] = new BoneTarget(bone.LocalRotation, bone.LocalPosition);

        AnimPhase phase = _clip.Phases[_phaseIndex];
        _targetPose   = phase.Pose;
        _phaseElapsed = 0f;
    }

    private void CheckEvents()
    {
        if (_events == null || _clip == null) return;
        // Event times are normalized clip time: completed phase fractions plus progress through the current phase.
        float globalTime = GetGlobalTime();
        foreach (var (name, t) in _events)
        {
            if (!_firedEvents.Contains(name) && globalTime >= t)
            {
                _firedEvents.Add(name);
                _firedEventsThisUpdate.Add(name);
                OnAnimEvent?.Invoke(name);
            }
        }
    }

    private float GetGlobalTime()
    {
        if (_clip == null)
            return 0f;

        int clampedPhaseIndex = System.Math.Clamp(_phaseIndex, 0, _clip.Phases.Count - 1);
        float completedFraction = 0f;
        for (int i = 0; i < clampedPhaseIndex; i++)
            completedFraction += _clip.Phases[i].Fraction;

        AnimPhase currentPhase = _clip.Phases[clampedPhaseIndex];
        float currentPhaseDuration = currentPhase.Fraction * _duration;
        // A zero-length phase counts as no progress.
        float currentPhaseProgress = currentPhaseDuration > 0f
            ? System.Math.Clamp(_phaseElapsed / currentPhaseDuration, 0f, 1f)
            : 0f;

        return completedFraction + (currentPhaseProgress * currentPhase.Fraction);
    }

    private string? GetCurrentTargetStanceName()
    {
        if (_clip == null || _clip.Phases.Count == 0)
            return null;

        int clampedPhaseIndex = System.Math.Clamp(_phaseIndex, 0, _clip.Phases.Count - 1);
        return _clip.Phases[clampedPhaseIndex].TargetStanceName;
    }

    private void UpdateCurrentState()
    {
        if (_clip == null || _clip.Phases.Count == 0)
        {
            CurrentState = new ResolvedPlaybackState
            {
                Playing = Playing,
                FiredEvents = _firedEventsThisUpdate.ToArray(),
            };
            return;
        }

        int clampedPhaseIndex = System.Math.Clamp(_phaseIndex, 0, _clip.Phases.Count - 1);
        AnimPhase currentPhase = _clip.Phases[clampedPhaseIndex];
        // Reports 1 while crossfading with a zero duration, and 0 when not crossfading.
        float crossfadeProgress = _crossfading && _crossfadeDuration > 0f
            ? System.Math.Clamp(_crossfadeElapsed / _crossfadeDuration, 0f, 1f)
            : _crossfading
                ? 1f
                : 0f;

        CurrentState = new ResolvedPlaybackState
        {
            Playing = Playing,
            ClipName = _clip.Name,
            Duration = _duration,
            Loop = _clip.Loop,
            PhaseIndex = clampedPhaseIndex,
            PhaseCount = _clip.Phases.Count,
            PhaseProgress = PhaseProgress,
            NormalizedClipTime = GetGlobalTime(),
            ActiveTargetStance = currentPhase.TargetStanceName,
            IsCrossfading = _crossfading,
            CrossfadeProgress = crossfadeProgress,
            CrossfadeFromStance = _crossfading ? _crossfadeFromStanceName : null,
            CrossfadeToStance = _crossfading ? currentPhase.TargetStanceName : null,
            FiredEvents = _firedEventsThisUpdate.ToArray(),
        };
    }

    /// <summary>
    /// Copies interpolated target pose into skeleton.
    /// Rotations are taken from BoneTarget.Rotation. If a pose provides a position, it is the authoritative
    /// position output for this bone; otherwise the bone animates as a rotation-only rig node.
    /// </summary>
    private void Interpolate(float easedT)
    {
        // Position rules. If the target has a position, blend from the start position, or from
        // Offset when the start has none. If the target has no position but the start did, blend
        // back to Offset. A bone absent from the target keeps its start rotation.
        if (_targetPose == null)
            return;

        foreach (var bone in _skeleton.Bones)
        {
            string name = bone.Name;

            _startPose.TryGetValue(name, out BoneTarget? startTarget);
            var startRot = startTarget?.Rotation ?? bone.LocalRotation;
            var startPos = startTarget?.Position;

            _targetPose.TryGetValue(name, out BoneTarget? targetPoseData);

            if (targetPoseData != null)
            {
                var targetRot = targetPoseData.Rotation;
                var blendRot = Quaternion.Slerp(startRot, targetRot, easedT);

                Vec3? blendPos = null;
                if (targetPoseData.Position != null)
                {
                    Vec3 targetPos = ResolveTargetLocalPosition(bone, targetPoseData);
                    if (startPos != null)
                        blendPos = Vec3.Lerp(startPos.Value, targetPos, easedT);
                    else
                        blendPos = Vec3.Lerp(bone.Offset, targetPos, easedT);
                }
                else if (startPos != null)
                {
                    blendPos = Vec3.Lerp(startPos.Value, bone.Offset, easedT);
                }

                bone.ApplyPose(blendRot, blendPos);
            }
            else
            {
                Vec3? blendPos = null;
                if (startPos != null)
                    blendPos = Vec3.Lerp(startPos.Value, bone.Offset, easedT);

                bone.ApplyPose(startRot, blendPos);
            }
        }
    }

    /// <summary>
    /// Pose positions are added to the bone's Offset; for example, Offset (0,1,0) plus (0,0.2,0)
    /// gives (0,1.2,0). The bone named "origin", in any case, instead takes the position as given.
    /// </summary>
    private static Vec3 ResolveTargetLocalPosition(Bone bone, BoneTarget target)
    {
        if (target.Position is not Vec3 explicitPosition)
            return bone.Offset;

        if (bone.Name.Equals("origin", StringComparison.OrdinalIgnoreCase))
            return explicitPosition;

        return bone.Offset + explicitPosition;
    }
}
