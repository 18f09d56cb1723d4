using TalvoVia;
using LufulusOnline.Shared.AI;
using LufulusOnline.Simulation.AI;
using LufulusOnline.Simulation.Building;
using LufulusOnline.Simulation.Combat;
using LufulusOnline.Simulation.Snapshot;
using SFML.Graphics;
using SFML.System;
using TheChallenger.Contracts;
using TheChallenger.Game.Animation;
using TheChallenger.Match;

namespace TheChallenger.Game;

/// <summary>Renders live agents and players. It draws snapshot data only.</summary>
public sealed class UnitLayer : GameObject
{
    private static readonly Color ChallengerColor = new(96, 186, 255);
    private static readonly Color MasterColor = new(232, 104, 96);
    private static readonly Color BossColor = new(255, 176, 64);
    private static readonly Color CrownColor = new(255, 240, 140);
    private static readonly Color HealthBackColor = new(18, 20, 26, 200);
    private static readonly Color HealthColor = new(120, 220, 130);
    private static readonly Color TelegraphColor = new(255, 236, 150, 130);
    private const float CorpseHoldSeconds = 1.6f;
    private const float CorpseFadeSeconds = 1.0f;
    private const float StrikeFlashSeconds = 0.25f;
    private const float RecoilPeakPixels = 7f;
    private const float RecoilDecayPixelsPerSecond = 30f;
    private const float BreathAmplitude = 0.05f;
    private const float BreathPeriodSeconds = 2f;
    private const float DisplayDeltaCeilingSeconds = 0.1f;
    private const float ArenaCullingMarginMetres = 6f;
    private const float PlayerRadiusMetres = 0.8f;
    private const float ProjectileRadiusMetres = 0.12f;
    private const float MinimumMotionMetres = 0.001f;
    private const byte Opaque = 255;
    private readonly IArenaView _view;
    private readonly RigUnitPainter _painter;
    private readonly List<(float FootZ, float X, float Z, int Index, bool Player)> _order = [];
    private readonly HashSet<int> _seen = [];
    private readonly HashSet<int> _alive = [];
    private readonly List<int> _departed = [];
    private readonly Dictionary<int, ActorRenderState> _renderState = [];
    private readonly Dictionary<int, Corpse> _corpses = [];
    private readonly List<StrikeFlash> _flashes = [];
    private readonly List<HealthOverlay> _healthOverlays = [];
    private readonly List<CombatOverlay> _combatOverlays = [];
    private readonly Dictionary<int, (float X, float Z)> _projectilesLastSeen = [];
    private readonly List<int> _vanishedProjectiles = [];
    private int _lastProjectileTick = -1;
    private float _lastDrawElapsed = -1f;
    public UnitRenderDiagnostics Diagnostics { get; private set; }
    private int _visibleCount;
    private int _culledCount;
    private int _fallbackCount;

    private static bool IsBoss(int templateId) => CreatureVariantId.RankOf(templateId) == CreatureRank.Boss;

    public UnitLayer(IArenaView view) : base("", false)
    {
        _painter = new RigUnitPainter();
        _view = view;
        Depth = 0;
    }
    private readonly CircleShape _shadow = new(1f) { Origin = new Vector2f(1f, 1f) };
    private readonly CircleShape _teamRing = new(1f) { Origin = new Vector2f(1f, 1f) };
    private readonly CircleShape _body = new(1f) { Origin = new Vector2f(1f, 1f) };
    private readonly RectangleShape _healthBack = new(new Vector2f(1f, 1f));
    private readonly RectangleShape _healthFill = new(new Vector2f(1f, 1f));
    private readonly RectangleShape _telegraph = new(new Vector2f(1f, 1f));
    private readonly CircleShape _crown = new(1f) { Origin = new Vector2f(1f, 1f) };
    private readonly CircleShape _corpseShape = new(1f) { Origin = new Vector2f(1f, 1f) };
    private readonly CircleShape _flashShape = new(1f) { Origin = new Vector2f(1f, 1f) };
    private readonly CircleShape _projectileCore = new(1f) { Origin = new Vector2f(1f, 1f) };
    private readonly RectangleShape _projectileStreak = new(new Vector2f(1f, 1f));
    public override void Draw()
    {
        WorldStateSnapshot snapshot = _view.Snapshot;
        if (snapshot == null)
        {
            Diagnostics = default;
            return;
        }
        ArenaGeometry arena = _view.Arena;

        // Where the unit is shown. Between protocol ticks this is extrapolated
        // along its own velocity, so a unit advances smoothly instead of jumping
        // once per tick (it acts on the whole tick's input at that tick boundary;
        // without this the render steps 20 times a second).
        float elapsed = Engine.ElapsedSeconds;
        // The first frame after construction has no previous time, so it advances nothing; later
        // gaps are capped at DisplayDeltaCeilingSeconds so a stall, such as a dragged window,
        // cannot fling smoothing, poses or recoil forward by seconds.
        float frameDelta = _lastDrawElapsed < 0f ? 0f : Math.Clamp(elapsed - _lastDrawElapsed, 0f, DisplayDeltaCeilingSeconds);
        _lastDrawElapsed = elapsed;
        SnapshotTimeline timeline = _view.Timeline;
        float alpha = timeline.Alpha(elapsed);

        // Draw back-to-front by ground-plane depth, independent of list kind: a
        // line of units clearly receding into the arena otherwise stacks in
        // insertion order, players first, which reads as z-flipped at close range.
        _order.Clear();
        _alive.Clear();
        for (int i = 0; i < snapshot.Agents.Count; i++)
        {
            AIAgentSnapshot a = snapshot.Agents[i];
            if (!a.IsAlive)
                continue;
            // An actor counts as alive before the culling test, so one that walks off the arena
            // leaves the render state without ever being turned into a corpse.
            _alive.Add(a.EntityId);
            if (!arena.Contains(a.X, a.Z, ArenaCullingMarginMetres))
                continue;
            (float x, float z) = timeline.AgentPosition(a.EntityId, a.X, a.Z, alpha);
            // The sort key is the smoothed ground depth, not the raw snapshot depth, so the order
            // matches where each body is actually drawn this frame.
            _order.Add((z, x, z, i, false));
        }

        for (int i = 0; i < snapshot.Players.Count; i++)
        {
            PlayerSnapshot player = snapshot.Players[i];
            if (!player.IsAlive)
                continue;
            // Players share the actor-id space with agents under a negated id, so player 3 is
            // actor -3 and cannot collide with a positive agent entity id.
            _alive.Add(-player.PlayerId);
            if (!arena.Contains(player.X, player.Y, ArenaCullingMarginMetres))
                continue;
            (float x, float z) = timeline.PlayerPosition(player.PlayerId, player.X, player.Y, alpha);
            _order.Add((z, x, z, i, true));
        }

        // Back-to-front by foot depth; players and agents interleave freely here, so a player
        // never jumps ahead of an agent merely because players were listed second.
        _order.Sort(static (a, b) => a.FootZ.CompareTo(b.FootZ));
        // Starts as the count of bodies that passed the arena test; DrawUnit moves any rig
        // rejected by the screen test from visible to culled.
        _visibleCount = _order.Count;
        _culledCount = 0;
        _fallbackCount = 0;
        _painter.BeginFrame(Engine.Target, WorldView.ArenaRect(arena));

        // Corpses stall in place and fade — the only evidence a death ever
        // happened at this endpoint, since snapshots are removal-only.
        DrawCorpses(elapsed, frameDelta);
        // Corpses are their own pass: batch-flushed now, so a grave never
        // interleaves with the living bodies in the shared batch below.
        _painter.Flush();

        // Every ground disc goes down before any body, so they all land underneath.
        DrawGroundPass(snapshot);

        // These three are rebuilt every frame, and ForgetDepartedActors reads _seen after the body
        // loop, so it has to be filled completely before that call.
        _seen.Clear();
        _healthOverlays.Clear();
        _combatOverlays.Clear();
        foreach ((float footZ, float x, float z, int index, bool player) in _order)
        {
            if (player)
                DrawPlayer(snapshot, snapshot.Players[index], x, z, alpha, elapsed, frameDelta);
            else
                DrawAgent(snapshot, snapshot.Agents[index], x, z, alpha, timeline, elapsed, frameDelta);
        }
        // Flushes the batched rigs before the flat overlays, so health bars and cues always land
        // above every body.
        _painter.Flush();
        foreach (HealthOverlay overlay in _healthOverlays)
        {
            DrawHealth(overlay);
        }
        foreach (CombatOverlay overlay in _combatOverlays)
        {
            if (overlay.Telegraph)
            {
                DrawTelegraph(overlay.X, overlay.Z, overlay.DirectionX, overlay.DirectionZ, overlay.Progress);
            }
            if (overlay.Crown)
            {
                DrawCrown(overlay.X, overlay.Z, overlay.RadiusMetres);
            }
            if (overlay.Facing)
            {
                DrawFacing(overlay.X, overlay.Z, overlay.DirectionX, overlay.DirectionZ, overlay.RadiusMetres);
            }
        }
        // Projectiles and flashes come after the overlays, so they stay visible over bars and
        // bodies.
        DrawProjectiles(snapshot, arena, timeline, alpha, elapsed);
        DrawStrikeFlashes(elapsed);
        // Has to run after every body is drawn: it decides corpses from this frame's _seen and
        // _alive sets.
        ForgetDepartedActors(elapsed);
        Diagnostics = new(_visibleCount, _culledCount, _painter.Posed, _fallbackCount,
            _painter.Pieces, _painter.Vertices, _painter.BatchRuns);
    }
    private void DrawPlayer(WorldStateSnapshot snapshot, PlayerSnapshot player,
        float drawX, float drawZ, float alpha, float now, float delta)
    {
        int actorId = -player.PlayerId;
        _seen.Add(actorId);
        // A live snapshot cancels any corpse under the same id before the state lookup below.
        Revive(actorId);
        _renderState.TryGetValue(actorId, out ActorRenderState state);
        AttackPhase phase = player.CurrentAttackPhase;
        bool swinging = AttackTimeline.IsSwing(phase);
        // The landing check compares against last frame's phase, so it must run before TrackSwing
        // overwrites state.AttackPhase.
        if (IsStrikeLanding(state.AttackPhase, phase))
            SpawnStrikeFlash(drawX, drawZ, player.AttackDirX, player.AttackDirY, now);
        TrackSwing(ref state, phase, player.AttackPhaseStartTick);
        state.Selection = _painter.Select(null, "challenger");
        state.Loadout = UnitRigLoadout.Player(player.EquippedWeaponTemplateId, player.EquippedOffhandTemplateId,
            player.EquippedArmorTemplateId, player.EquippedHelmetTemplateId);
        string family = _painter.AnimationFamily(state.Selection, state.Loadout);
        ClipChoice clip = UnitClipSelector.SelectForPlayer(
            player.VelocityX, player.VelocityY, phase, player.ActiveAttackPreset, family,
            state.Swing, state.Gait, player.IsAirborne);
        // Movement holds the gait through a swing: a strafe heard in the swing
        // picks the swing's loop, and letting that settle would pop the
        // pedestal it sits on for the length of a stroke.
        if (!swinging)
            state.Gait = clip.Gait;

        // A player with no movement keeps the last live heading.
        (float directionX, float directionY) = swinging
            ? FirstNonZero(player.AttackPhaseDirX, player.AttackPhaseDirZ, player.AttackDirX, player.AttackDirY)
            : (player.VelocityX, player.VelocityY);
        state.FacingDegrees = FacingSmoother.Step(
            ref state.Facing, Degrees(directionX, directionY), delta);

        SwingSample? swing = swinging ? Swing(state.Swing, phase, snapshot.Tick, alpha,
            player.AttackPhaseStartTick, player.AttackWindupTicks, player.AttackStrikeTicks,
            player.AttackRecoveryTicks) : null;
        TrackHealth(ref state, player.Health, now);
        float jumpHeight = player.IsAirborne ? player.JumpHeight : 0f;
        bool rigVisible = IsRigVisible(drawX, drawZ, PlayerRadiusMetres, jumpHeight);
        // The local player's own seat always poses at full cadence, as does any unit mid-swing; a
        // unit with no rig is treated as visible for the cadence gate.
        bool posed = PoseCadence.Step(ref state.PoseCadence, DisplayedWidth(PlayerRadiusMetres),
            swinging || player.PlayerId == _view.SeatId, state.Selection.Rig == null || rigVisible, delta, out float poseDelta);
        // Position, radius and colour are saved so a corpse can later appear exactly where and how
        // the body was last drawn.
        state = state with { X = drawX, Z = drawZ, RadiusMetres = PlayerRadiusMetres, Color = ChallengerColor };
        _renderState[actorId] = state;
        DrawUnit(actorId, drawX, drawZ, PlayerRadiusMetres, ChallengerColor, player.Health, player.MaxHealth, state, clip, swing, poseDelta, posed, rigVisible, jumpHeight, now);
        if (swing is SwingSample swingSample)
            _combatOverlays.Add(new CombatOverlay(drawX, drawZ, PlayerRadiusMetres,
                player.AttackDirX, player.AttackDirY,
                AttackTimeline.SwingProgress(swingSample.Stage, swingSample.Progress,
                    player.AttackWindupTicks, player.AttackStrikeTicks, player.AttackRecoveryTicks),
                Telegraph: true, Crown: false, Facing: false));
    }
    private void DrawAgent(WorldStateSnapshot snapshot, AIAgentSnapshot agent, float drawX, float drawZ,
        float alpha, SnapshotTimeline timeline, float now, float delta)
    {
        _seen.Add(agent.EntityId);
        Revive(agent.EntityId);
        // Team 0 is the challenger side; any other team is a boss colour when its template ranks
        // Boss, else the master colour.
        Color color = agent.TeamId == 0 ? ChallengerColor : IsBoss(agent.CreatureTemplateId) ? BossColor : MasterColor;
        // The same radii are used again in DrawGroundPass; changing one without the other splits
        // the ground disc from the body.
        float radius = agent.TeamId == 0 ? 0.75f : 0.6f;
        _renderState.TryGetValue(agent.EntityId, out ActorRenderState state);
        AttackPhase phase = agent.CurrentAttackPhase;
        bool swinging = AttackTimeline.IsSwing(phase);
        if (IsStrikeLanding(state.AttackPhase, phase))
            SpawnStrikeFlash(drawX, drawZ, agent.AttackDirX, agent.AttackDirZ, now);
        TrackSwing(ref state, phase, agent.AttackPhaseStartTick);
        // Predicted speed is what the render shows; the raw delta is a wall
        // draw's worth of motion and the ceiling would settle the selector on
        // idle for a frame. No predictor sample reads as ungated (still).
        float? speed = timeline.TryAgentSpeed(agent.EntityId, agent.X, agent.Z, out float predictedSpeed)
            ? predictedSpeed
            : null;
        state.Selection = _painter.Select(CreatureVariantId.BaseIdOf(agent.CreatureTemplateId), null);
        state.Loadout = UnitRigLoadout.Agent(agent.EquippedWeaponType);
        string family = _painter.AnimationFamily(state.Selection, state.Loadout);
        ClipChoice clip = UnitClipSelector.SelectForAgent(agent.CurrentState, phase, agent.ActiveAttackPreset,
            family, state.Swing, speed, state.Gait);
        // Speed hysteresis rides through a swing like player movement does.
        if (!swinging)
            state.Gait = clip.Gait;

        (float directionX, float directionZ) = swinging
            ? FirstNonZero(agent.AttackDirX, agent.AttackDirZ,
                agent.FacingDirection.X, agent.FacingDirection.Z)
            : (agent.FacingDirection.X, agent.FacingDirection.Z);
        state.FacingDegrees = FacingSmoother.Step(
            ref state.Facing, Degrees(directionX, directionZ), delta);

        SwingSample? swing = swinging ? Swing(state.Swing, phase, snapshot.Tick, alpha,
            agent.AttackPhaseStartTick, agent.AttackWindupTicks, agent.AttackStrikeTicks,
            agent.AttackRecoveryTicks) : null;
        TrackHealth(ref state, agent.Health, now);
        bool boss = IsBoss(agent.CreatureTemplateId);
        bool rigVisible = IsRigVisible(drawX, drawZ, radius, 0f);
        // A boss keeps full pose cadence, like a unit mid-swing.
        bool posed = PoseCadence.Step(ref state.PoseCadence, DisplayedWidth(radius),
            swinging || boss, state.Selection.Rig == null || rigVisible, delta, out float poseDelta);
        state = state with { X = drawX, Z = drawZ, RadiusMetres = radius, Color = color };
        _renderState[agent.EntityId] = state;
        DrawUnit(agent.EntityId, drawX, drawZ, radius, color, agent.Health, agent.MaxHealth, state, clip, swing, poseDelta, posed, rigVisible, 0f, now);
        // The facing bar is only drawn for possessed agents on team 1.
        bool possessed = agent.CurrentState == AIState.Possessed && agent.TeamId == 1;
        if (swing is SwingSample agentSwing)
            _combatOverlays.Add(new CombatOverlay(drawX, drawZ, radius,
                agent.AttackDirX, agent.AttackDirZ,
                AttackTimeline.SwingProgress(agentSwing.Stage, agentSwing.Progress,
                    agent.AttackWindupTicks, agent.AttackStrikeTicks, agent.AttackRecoveryTicks),
                Telegraph: true, Crown: boss, Facing: possessed));
        else if (possessed || boss)
            _combatOverlays.Add(new CombatOverlay(drawX, drawZ, radius,
                agent.FacingDirection.X, agent.FacingDirection.Z, 0f,
                Telegraph: false, Crown: boss, Facing: possessed));
    }
    private void DrawUnit(int actorId, float worldX, float worldZ, float radiusMetres, Color color,
        float health, float maxHealth, in ActorRenderState state, ClipChoice clip, SwingSample? swing,
        float poseDelta, bool posed, bool visible, float jumpHeightMetres, float now)
    {
        Vector2f screen = WorldView.ToScreen(worldX, worldZ);
        float radiusPixels = WorldView.ToPixels(radiusMetres);
        // The whole unit lifts when airborne, rig and overlays together, so the
        // fallback ball and the rigged pass can never disagree about where the
        // body is.
        float lift = JumpProjection.LiftPixels(jumpHeightMetres);
        Vector2f lifted = new(screen.X, screen.Y - lift);

        bool rigged = false;
        if (state.Selection.Rig != null)
        {
            // A rig that is off screen is counted as culled and marked as drawn, so it never falls
            // back to the plain ball.
            if (!visible)
            {
                _visibleCount--;
                _culledCount++;
                rigged = true;
            }
            else if (_painter.Pose(state.Selection, actorId, clip, swing, poseDelta,
                posed) is RigPoseFrame pose)
            {
                rigged = _painter.Paint(state.Selection, pose, new RigPaint(lifted, radiusPixels,
                    color, state.FacingDegrees, state.Loadout, Breath(actorId, now),
                    Recoil(in state, now), Opaque, false, clip.Preferred, swing));
            }
        }
        if (!rigged)
        {
            // The fallback ball interleaves with the rigs drawn by the painter,
            // so everything still queued has to land before it does.
            _painter.Flush();
            _fallbackCount++;
            // No finite cap: a unit with no animator needs to stay recognisable
            // wherever the zoom puts it.
            _body.Radius = radiusPixels;
            _body.Origin = new Vector2f(radiusPixels, radiusPixels);
            _body.Position = lifted;
            _body.FillColor = color;
            _body.OutlineThickness = 1.5f;
            _body.OutlineColor = new Color(12, 14, 18, 220);
            Engine.Target.Draw(_body);
        }

        // A zero max health gets no bar, which also keeps the later health/maxHealth ratio from
        // dividing by zero.
        if (maxHealth > 0f)
            _healthOverlays.Add(new HealthOverlay(lifted, radiusPixels, health, maxHealth));
    }
    /// <summary>Advances the swing counter the moment a fresh swing begins.
    /// The selector reads an updated counter the same frame, which is what
    /// lifts a swing out of any locomotion sequence it interrupts.</summary>
    private static void TrackSwing(ref ActorRenderState state, AttackPhase phase, int phaseStartTick)
    {
        // Only a fresh swing bumps the counter; holding the same phase and start tick leaves it as
        // it is.
        if (AttackTimeline.IsNewSwing(state.AttackPhase, state.PhaseStartTick, phase, phaseStartTick))
            state.Swing++;
        state.AttackPhase = phase;
        state.PhaseStartTick = phaseStartTick;
    }
    private SwingSample Swing(long swing, AttackPhase phase, int tick, float alpha,
        int phaseStartTick, int windupTicks, int strikeTicks, int recoveryTicks)
        => new(swing, AttackTimeline.StageOf(phase),
            AttackTimeline.PhaseProgress(tick, alpha, phaseStartTick,
                AttackTimeline.PhaseTicks(phase, windupTicks, strikeTicks, recoveryTicks),
                _view.Timeline.Previous?.Tick));
    private static void TrackHealth(ref ActorRenderState state, float health, float now)
    {
        // The 0.01 tolerance ignores float noise; the first sample only primes LastHealth, so a
        // unit's first frame never recoils.
        if (state.SeenHealth && health < state.LastHealth - 0.01f)
        {
            state.RecoilStartSeconds = now;
            state.Recoiling = true;
        }
        state.LastHealth = health;
        state.SeenHealth = true;
    }
    private static float Recoil(in ActorRenderState state, float now)
        => state.Recoiling
            ? MathF.Max(0f, RecoilPeakPixels - RecoilDecayPixelsPerSecond * (now - state.RecoilStartSeconds))
            : 0f;
    /// <summary>The same breath amplitude for every unit; only the phase
    /// derives from the id, so equal units never pulse in step.</summary>
    private static float Breath(int actorId, float now)
    {
        // The golden-ratio fraction spreads ids across the cycle: id 1 gets phase 0.618, id 2 gets
        // 0.236, id 3 gets 0.854.
        float phase = actorId * 0.618034f % 1f;
        float cycle = now / BreathPeriodSeconds + phase;
        float fraction = cycle - MathF.Floor(cycle);
        // A triangle wave: scale is 0.95 at the cycle's ends and 1.05 halfway, two seconds per
        // full breath.
        return 1f + BreathAmplitude * (1f - 4f * MathF.Abs(fraction - 0.5f));
    }
    private static (float X, float Z) FirstNonZero(float x, float z, float fallbackX, float fallbackZ)
        => x == 0f && z == 0f ? (fallbackX, fallbackZ) : (x, z);
    private void DrawGroundMarker(float worldX, float worldZ, float radiusMetres, Color color, float jumpHeightMetres)
    {
        Vector2f center = WorldView.ToScreen(worldX, worldZ);
        float radius = WorldView.ToPixels(radiusMetres);
        // Departure shrinks and narrows the shadow: the weight leaves the feet.
        float departure = JumpProjection.ShadowScale(jumpHeightMetres);
        _shadow.Radius = radius * 0.92f * departure;
        // The origin is set on the unscaled shape, so with a 0.62 vertical scale the ellipse is
        // centred on its position.
        _shadow.Origin = new Vector2f(_shadow.Radius, _shadow.Radius * 0.62f);
        _shadow.Scale = new Vector2f(1f, 0.62f);
        _shadow.Position = center + new Vector2f(3f, radius * 0.55f);
        _shadow.FillColor = new Color(2, 5, 9, 120);
        _shadow.OutlineThickness = 0f;
        Engine.Target.Draw(_shadow);

        _teamRing.Radius = radius * 1.18f;
        _teamRing.Origin = new Vector2f(_teamRing.Radius, _teamRing.Radius);
        _teamRing.Scale = new Vector2f(1f, 1f);
        _teamRing.Position = center;
        _teamRing.FillColor = Color.Transparent;
        _teamRing.OutlineThickness = MathF.Max(1.5f, radius * 0.12f);
        _teamRing.OutlineColor = new Color(color.R, color.G, color.B, 190);
        Engine.Target.Draw(_teamRing);
    }
    private void DrawHealth(HealthOverlay overlay)
    {
        float width = overlay.RadiusPixels * 2.4f;
        // The clamp keeps an overheal or a negative health from stretching the bar past its back
        // or flipping it.
        float ratio = Math.Clamp(overlay.Health / overlay.MaxHealth, 0f, 1f);
        Vector2f topLeft = new(overlay.Lifted.X - width * 0.5f,
            overlay.Lifted.Y - overlay.RadiusPixels - 8f);
        float height = MathF.Max(4f, overlay.RadiusPixels * 0.22f);
        _healthBack.Size = new Vector2f(width, height);
        _healthBack.Position = topLeft;
        _healthBack.FillColor = HealthBackColor;
        _healthBack.OutlineColor = new Color(4, 6, 10, 210);
        _healthBack.OutlineThickness = 1f;
        Engine.Target.Draw(_healthBack);

        _healthFill.Size = new Vector2f(width * ratio, height);
        _healthFill.Position = topLeft;
        // At 30% or below the bar is red, at 60% or below amber, otherwise the normal green.
        _healthFill.FillColor = ratio <= 0.3f ? new Color(244, 88, 94) : ratio <= 0.6f ? new Color(238, 184, 82) : HealthColor;
        _healthFill.OutlineThickness = 0f;
        Engine.Target.Draw(_healthFill);
    }
    /// <summary>Drawn width of this unit in display pixels, for the pose
    /// throttle's LOD gate (see PoseCadence).</summary>
    private float DisplayedWidth(float radiusMetres)
    {
        float cameraWidth = Engine.Camera.Size.X;
        // A zero, negative or non-finite camera width yields an infinite width, so the
        // level-of-detail gate never throttles poses against it.
        if (!float.IsFinite(cameraWidth) || cameraWidth <= 0f)
            return float.PositiveInfinity;
        float uiWidth = Engine.UiSize.X;
        // Example: a 1.2 m body 48 px wide in world pixels, with a 1920 px UI over a 960 px
        // camera, reads as 96 display pixels.
        return WorldView.ToPixels(radiusMetres * 2f) * uiWidth / cameraWidth;
    }
    private bool IsRigVisible(float worldX, float worldZ, float radiusMetres, float jumpHeightMetres)
    {
        // Matched to the painter: the rig draws at the lifted centre, so its
        // gate has to read the same point or a jumping unit pops at the edge.
        Vector2f lifted = WorldView.ToScreen(worldX, worldZ);
        lifted.Y -= JumpProjection.LiftPixels(jumpHeightMetres);
        return _painter.IsVisible(lifted, WorldView.ToPixels(radiusMetres));
    }
    /// <summary>A swing's reach line along the attack direction, growing as
    /// the swing progresses.</summary>
    private void DrawTelegraph(float worldX, float worldZ, float dirX, float dirZ, float progress)
    {
        float clamped = Math.Clamp(progress, 0f, 1f);
        // Reach grows from 1.2 m at the start of the swing to 2.1 m at its end.
        float reach = WorldView.ToPixels(1.2f + clamped * 0.9f);
        Vector2f center = WorldView.ToScreen(worldX, worldZ);
        _telegraph.Size = new Vector2f(reach, 4f);
        _telegraph.Origin = new Vector2f(0f, 2f);
        _telegraph.Position = center;
        _telegraph.Rotation = MathF.Atan2(dirZ, dirX) * 180f / MathF.PI;
        _telegraph.FillColor = TelegraphColor;
        Engine.Target.Draw(_telegraph);
    }
    /// <summary>A thin bar along the look direction.</summary>
    private void DrawFacing(float worldX, float worldZ, float dirX, float dirZ, float radiusMetres)
    {
        if (dirX == 0f && dirZ == 0f)
            return;
        Vector2f center = WorldView.ToScreen(worldX, worldZ);
        // _telegraph is shared with DrawTelegraph, so every property is set again here before
        // drawing.
        _telegraph.Size = new Vector2f(WorldView.ToPixels(radiusMetres * 1.6f), 1.5f);
        _telegraph.Origin = new Vector2f(0f, 0.75f);
        _telegraph.Position = center;
        _telegraph.Rotation = MathF.Atan2(dirZ, dirX) * 180f / MathF.PI;
        _telegraph.FillColor = new Color(255, 255, 255, 70);
        Engine.Target.Draw(_telegraph);
    }
    private void DrawCrown(float worldX, float worldZ, float radiusMetres)
    {
        Vector2f center = WorldView.ToScreen(worldX, worldZ);
        float radius = WorldView.ToPixels(radiusMetres) * 0.45f;
        _crown.Radius = radius;
        _crown.Origin = new Vector2f(radius, radius);
        // Three points turn the circle into the triangle drawn as the crown.
        _crown.SetPointCount(3);
        _crown.Position = new Vector2f(center.X, center.Y - WorldView.ToPixels(radiusMetres) - 16f);
        _crown.FillColor = CrownColor;
        Engine.Target.Draw(_crown);
    }
    /// <summary>A strike landed: a short flash at the weapon's reach along
    /// the attack direction, or on the body when there is no direction.</summary>
    private void SpawnStrikeFlash(float worldX, float worldZ, float dirX, float dirZ, float nowSeconds)
    {
        float length = MathF.Sqrt(dirX * dirX + dirZ * dirZ);
        // Directions too short to normalise put the flash on the body instead of dividing by a
        // near-zero length.
        float offset = length > MinimumMotionMetres ? 1.2f : 0f;
        float flashX = length > MinimumMotionMetres ? worldX + dirX / length * offset : worldX;
        float flashZ = length > MinimumMotionMetres ? worldZ + dirZ / length * offset : worldZ;
        _flashes.Add(new StrikeFlash(flashX, flashZ, nowSeconds));
    }
    /// <summary>Each flash grows and fades over its lifetime, then is dropped.</summary>
    private void DrawStrikeFlashes(float nowSeconds)
    {
        for (int index = _flashes.Count - 1; index >= 0; index--)
        {
            StrikeFlash flash = _flashes[index];
            float age = (nowSeconds - flash.BornAtSeconds) / StrikeFlashSeconds;
            // Expired flashes are removed while walking backwards, so RemoveAt never shifts an
            // index still to be visited.
            if (age >= 1f)
            {
                _flashes.RemoveAt(index);
                continue;
            }
            age = Math.Clamp(age, 0f, 1f);
            float radius = WorldView.ToPixels(0.35f + 0.45f * age);
            _flashShape.Radius = radius;
            _flashShape.Origin = new Vector2f(radius, radius);
            _flashShape.Position = WorldView.ToScreen(flash.X, flash.Z);
            _flashShape.FillColor = new Color(255, 236, 150, (byte)(180 * (1f - age)));
            _flashShape.OutlineThickness = 0f;
            Engine.Target.Draw(_flashShape);
        }
    }
    private void DrawGroundPass(WorldStateSnapshot snapshot)
    {
        foreach ((float _, float x, float z, int index, bool player) in _order)
        {
            if (player)
                DrawGroundMarker(x, z, PlayerRadiusMetres, ChallengerColor,
                    snapshot.Players[index].IsAirborne ? snapshot.Players[index].JumpHeight : 0f);
            else
            {
                AIAgentSnapshot agent = snapshot.Agents[index];
                Color color = agent.TeamId == 0 ? ChallengerColor : IsBoss(agent.CreatureTemplateId) ? BossColor : MasterColor;
                DrawGroundMarker(x, z, agent.TeamId == 0 ? 0.75f : 0.6f, color, 0f);
            }
        }
    }
    /// <summary>Heading of a direction in degrees. Undefined on a dead stop,
    /// so a still body keeps its last turn.</summary>
    private static float Degrees(float x, float z) => x == 0f && z == 0f
        ? float.NaN
        : MathF.Atan2(z, x) * 180f / MathF.PI;
    /// <summary>A live snapshot of an actor drops any corpse it left behind,
    /// along with the painter's memory of it.</summary>
    private void Revive(int actorId)
    {
        if (_corpses.Remove(actorId))
            _painter.Forget(actorId);
    }
    private void DrawProjectiles(WorldStateSnapshot snapshot, ArenaGeometry arena, SnapshotTimeline timeline,
        float alpha, float nowSeconds)
    {
        IReadOnlyList<ProjectileSnapshot> projectiles = snapshot.Projectiles;
        // Vanished projectiles are only checked once per snapshot tick; comparing on every frame
        // between ticks would flash the same impact many times.
        if (snapshot.Tick != _lastProjectileTick)
        {
            _vanishedProjectiles.Clear();
            foreach ((int projectileId, (float lastX, float lastZ)) in _projectilesLastSeen)
            {
                bool stillInFlight = false;
                for (int index = 0; index < projectiles.Count; index++)
                {
                    if (projectiles[index].ProjectileId == projectileId)
                    {
                        stillInFlight = true;
                        break;
                    }
                }
                if (stillInFlight)
                    continue;
                // A projectile that vanished inside the arena margin leaves an impact flash at its
                // last position; one that flew out leaves none.
                if (arena.Contains(lastX, lastZ, ArenaCullingMarginMetres))
                    _flashes.Add(new StrikeFlash(lastX, lastZ, nowSeconds));
                _vanishedProjectiles.Add(projectileId);
            }
            foreach (int projectileId in _vanishedProjectiles)
                _projectilesLastSeen.Remove(projectileId);
            _lastProjectileTick = snapshot.Tick;
        }
        for (int index = 0; index < projectiles.Count; index++)
        {
            ProjectileSnapshot projectile = projectiles[index];
            float worldX = projectile.Position.X;
            float worldZ = projectile.Position.Z;
            // Recorded before the arena test, so projectiles outside the arena are still tracked
            // and can still vanish cleanly.
            _projectilesLastSeen[projectile.ProjectileId] = (worldX, worldZ);
            if (!arena.Contains(worldX, worldZ, ArenaCullingMarginMetres))
                continue;
            (float drawX, float drawZ) = timeline.ProjectilePosition(projectile.ProjectileId, worldX, worldZ, alpha);
            Vector2f screen = WorldView.ToScreen(drawX, drawZ);
            Color team = projectile.TeamId == 0 ? ChallengerColor : MasterColor;
            float vx = projectile.Velocity.X;
            float vz = projectile.Velocity.Z;
            float speed = MathF.Sqrt(vx * vx + vz * vz);
            if (speed > MinimumMotionMetres)
            {
                _projectileStreak.Size = new Vector2f(WorldView.ToPixels(0.5f), 2f);
                _projectileStreak.Origin = new Vector2f(0f, 1f);
                _projectileStreak.Position = screen;
                // The streak points against the velocity, trailing behind the core.
                _projectileStreak.Rotation = MathF.Atan2(-vz, -vx) * 180f / MathF.PI;
                _projectileStreak.FillColor = new Color(team.R, team.G, team.B, 120);
                Engine.Target.Draw(_projectileStreak);
            }
            // At least 2 px, so projectiles remain visible at any zoom.
            float radius = MathF.Max(2f, WorldView.ToPixels(ProjectileRadiusMetres));
            _projectileCore.Radius = radius;
            _projectileCore.Origin = new Vector2f(radius, radius);
            _projectileCore.Position = screen;
            _projectileCore.FillColor = new Color(255, 244, 190);
            _projectileCore.OutlineThickness = 1f;
            _projectileCore.OutlineColor = new Color(team.R, team.G, team.B, 200);
            Engine.Target.Draw(_projectileCore);
        }
    }
    /// <summary>Actors not drawn this frame leave the render state; those no
    /// longer alive in the snapshot become corpses at their last drawn
    /// position. Rig memory of actors that are neither drawn nor corpses is
    /// dropped.</summary>
    private void ForgetDepartedActors(float nowSeconds)
    {
        _departed.Clear();
        foreach (int actorId in _renderState.Keys)
        {
            if (!_seen.Contains(actorId))
                _departed.Add(actorId);
        }
        foreach (int actorId in _departed)
        {
            // A departed id still in the alive set was only culled; it loses its render state but
            // no corpse is made.
            ActorRenderState state = _renderState[actorId];
            // An actor still alive but culled is not a death; only one missing
            // from the alive list becomes a corpse.
            if (!_alive.Contains(actorId))
                _corpses[actorId] = new Corpse(state.X, state.Z, state.RadiusMetres, state.Color, nowSeconds,
                    state.Selection, state.Loadout, state.FacingDegrees, state.Selection.Rig != null);
            _renderState.Remove(actorId);
        }

        foreach (CrossBoneRigAdapter rig in _painter.Rigs)
        {
            _departed.Clear();
            // Rig memory is kept for corpses still playing their death clip and dropped for every
            // other actor not drawn this frame.
            foreach (int actorId in rig.TrackedActorIds)
            {
                if (!_seen.Contains(actorId) && !_corpses.ContainsKey(actorId))
                    _departed.Add(actorId);
            }
            foreach (int actorId in _departed)
                rig.Forget(actorId);
        }
    }
    private void DrawCorpses(float nowSeconds, float delta)
    {
        if (_corpses.Count == 0)
            return;
        _departed.Clear();
        foreach ((int actorId, Corpse corpse) in _corpses)
        {
            // How long the body has been down, stall included.
            float holdSeconds = corpse.Rigged ? CorpseHoldSeconds : 0f;
            float fadeProgress = (nowSeconds - corpse.DiedAtSeconds - holdSeconds) / CorpseFadeSeconds;
            if (fadeProgress >= 1f)
            {
                _departed.Add(actorId);
                continue;
            }
            float fade = 1f - Math.Clamp(fadeProgress, 0f, 1f);
            // The same screen point a living body draws at. A rigged corpse
            // plays its death clip; without a rig the grave dims in place.
            Vector2f screen = WorldView.ToScreen(corpse.X, corpse.Z);
            if (corpse.Rigged)
            {
                RigPoseFrame? pose = _painter.Pose(corpse.Selection, actorId,
                    UnitClipSelector.DeathChoice(actorId), null, delta, posed: true);
                // A rig that poses and paints is done with this corpse; if posing or painting
                // fails, it falls through to the flat shape.
                if (pose != null && _painter.Paint(corpse.Selection, pose, new RigPaint(screen,
                    WorldView.ToPixels(corpse.RadiusMetres), corpse.Color, corpse.FacingDegrees,
                    corpse.Loadout, 1f, 0f, (byte)(Opaque * fade), true, "", null)))
                    continue;
            }
            // The flat shape has to land above anything the painter still queues.
            _painter.Flush();
            // 1.0 through the stall, then drawn flat as it settles into the
            // ground; the shared shape is pooled and re-styled every call.
            float radius = WorldView.ToPixels(corpse.RadiusMetres) * (0.8f + 0.2f * fade);
            _corpseShape.Radius = radius;
            _corpseShape.Origin = new Vector2f(radius, radius * 0.5f);
            _corpseShape.Scale = new Vector2f(1f, 0.5f);
            _corpseShape.Position = screen;
            _corpseShape.FillColor = new Color((byte)(corpse.Color.R / 2), (byte)(corpse.Color.G / 2),
                (byte)(corpse.Color.B / 2), (byte)(140 * fade));
            _corpseShape.OutlineThickness = 0f;
            Engine.Target.Draw(_corpseShape);
        }
        // Expired corpses are removed after the loop, because the dictionary cannot change while
        // it is being enumerated.
        foreach (int actorId in _departed)
        {
            _corpses.Remove(actorId);
            _painter.Forget(actorId);
        }
    }
    /// <summary>Whether this frame saw a swing reach its contact window. The
    /// AI protocol has no dedicated "just struck" flag, so the landing is
    /// the transition out of a live swing — a landed cancel still counts,
    /// since the swing did contact. A whiff plays the same.</summary>
    private static bool IsStrikeLanding(AttackPhase previous, AttackPhase current)
        => previous == AttackPhase.Strike
            ? current != AttackPhase.Strike
            : previous == AttackPhase.AttackWindup
                              && current is AttackPhase.StrikeWindup
                                            or AttackPhase.Idle;
    private readonly record struct Corpse(float X, float Z, float RadiusMetres, Color Color, float DiedAtSeconds,
        RigKitSelection Selection, UnitRigLoadout Loadout, float FacingDegrees, bool Rigged);
    private readonly record struct StrikeFlash(float X, float Z, float BornAtSeconds);
    private readonly record struct HealthOverlay(Vector2f Lifted, float RadiusPixels, float Health, float MaxHealth);
    /// <summary>Combat cues drawn flat over the bodies after the rigs: the
    /// swing telegraph, the boss crown and the facing bar.</summary>
    private readonly record struct CombatOverlay(float X, float Z, float RadiusMetres, float DirectionX,
        float DirectionZ, float Progress, bool Telegraph, bool Crown, bool Facing);
    private struct ActorRenderState
    {
        /// <summary>Gait the selector sees next frame: movement wears a swing,
        /// but returning to idle must read as coming from locomotion.</summary>
        public string Gait;
        /// <summary>Eased facing driven to the rig.</summary>
        public FacingState Facing;
        public float FacingDegrees;
        public AttackPhase AttackPhase;
        public int PhaseStartTick;
        /// <summary>Fresh swings so far.</summary>
        public long Swing;
        public float X;
        public float Z;
        public float RadiusMetres;
        public Color Color;
        public PoseCadenceState PoseCadence;
        public float LastHealth;
        public bool SeenHealth;
        public float RecoilStartSeconds;
        public bool Recoiling;
        /// <summary>Rig kit chosen for this unit.</summary>
        public RigKitSelection Selection;
        /// <summary>What the body visibly wears and wields: the agent's weapon
        /// type or the player's real equipment.</summary>
        public UnitRigLoadout Loadout;
    }
}
