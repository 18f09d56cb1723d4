using System;
using System.Collections.Generic;
using SFML.Graphics;
using SFML.System;

namespace TalvoVia;

/// <summary>
/// Dynamic 2D lighting: stamps the <see cref="Light"/>s into a black
/// render texture each frame by raycasting against the room's solid
/// collision masks, then darkens and tints everything outside the lit
/// areas in a single full-screen pass.
/// </summary>
/// <remarks>
/// <para>
/// Light only "sees" objects accepted by <see cref="OccluderFilter"/> among
/// the room's collidable instances, so anything the filter rejects lets
/// light pass through.
/// </para>
/// <para>
/// Quality is one knob: <see cref="Apply(LightingProfile)"/> stamps a
/// profile (ambient darkness, rim, glow, bleed, ray count) instead of a
/// hand-tuned set of loose setters, the light map keeps a predictable size
/// at any world size (<see cref="LightingProfile.AdaptiveMapScale"/>), and
/// distant lights fan fewer rays (<see cref="LightingProfile.AdaptiveRays"/>).
/// </para>
/// </remarks>
public class LightingLayer : GameObject
{
    /// <summary>
    /// Static, so every LightingLayer instance shares one light map and overlay sprite; the last
    /// layer to call EnsureTarget with different bounds or size rebuilds it for all of them.
    /// </summary>
    private static RenderTexture? lightMap;       // the black mask: lights = bright
    private static Sprite? overlaySprite;         // the mask stretched over the world
    /// <summary>
    /// Latches after the first render texture failure so later frames skip the rebuild attempt;
    /// only ReleaseTargets clears it.
    /// </summary>
    private static bool targetUnavailable;
    /// <summary>
    /// Snapshot of the settings the current light map was built with; EnsureTarget compares these
    /// against the live fields and rebuilds on any difference.
    /// </summary>
    private static bool mapSmooth;
    private static float mapWorldWidth;
    private static float mapWorldHeight;
    private static float mapWorldOriginX;
    private static float mapWorldOriginY;
    /// <summary>
    /// Shared with the static light map, so the overlay shader's texture uniform is set once per
    /// map lifetime and reset by ReleaseTargets.
    /// </summary>
    private static bool overlayTextureBound;

    private Shader? overlayShaderCache;
    /// <summary>
    /// Separate flag because a null shader is a valid cached result; without it an unavailable
    /// shader would be looked up again every frame.
    /// </summary>
    private bool overlayShaderResolved;
    private Shader? glowShaderCache;
    private bool glowShaderResolved;
    private Shader? bleedShaderCache;
    private bool bleedShaderResolved;

    private float worldWidth;
    private float worldHeight;
    private float worldOriginX;
    private float worldOriginY;
    private float lightBleed;

    // The light map is sampled with V = 0 at the world top.
    private const bool MaskFlipY = true;

    private readonly List<Light> gatheredLights = new(4);
    private readonly List<GameObject> occluders = new(32);
    /// <summary>
    /// Grown to the largest frame's vertex total and never shrunk, so steady frames reuse it
    /// without allocating.
    /// </summary>
    private Vertex[] fanBuffer = Array.Empty<Vertex>();  // every raycast fan, concatenated in a frame
    private readonly List<NearOccluder> nearOccluders = new(16);  // per-light spatial filter output
    private readonly Vertex[] glowQuad = new Vertex[4];  // per-call quad buffer, zero-allocation
    private Vector2f[] rayEnds = Array.Empty<Vector2f>();  // per-light ray endpoints (grows, no frame garbage)
    private Color[] rayColors = Array.Empty<Color>();      // matching per-ray colors
    private Vector2f[] rayInners = Array.Empty<Vector2f>();  // per-ray fan core (falloff lights only)

    private float ambientDarkness = 0.58f;
    private int raysPerLight = 320;
    private float glowStrength = 1f;
    private float rimStrength = 0.55f;
    private float pulseAmount = 0.04f;
    private float blockedEdgeBrightness = 0.65f;

    // The profile that produced the current quality settings; null when tuned by hand.
    private LightingProfile? activeProfile;
    /// <summary>
    /// The engine's quality setting is consulted at most once, on the first lit frame, and only
    /// when no profile was applied by hand before that.
    /// </summary>
    private bool autoProfileChecked;

    /// <summary>Whether the layer draws at all.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Blend preset used to stamp the light fans into the light map.</summary>
    public BlendPreset LightBlend { get; set; } = BlendPreset.Add;

    /// <summary>Whether the light map texture is drawn smoothed.</summary>
    public bool Smooth { get; set; } = true;

    /// <summary>Whether glowing lights draw their glow quad.</summary>
    public bool GlowEnabled { get; set; } = true;

    /// <summary>Whether glows are clipped by the light map.</summary>
    public bool GlowOcclusion { get; set; } = true;

    /// <summary>Tint of the darkness over unlit areas.</summary>
    public Color ShadowColor { get; set; } = new Color(5, 7, 13);

    /// <summary>Tint of the rim at the lit boundary.</summary>
    public Color RimColor { get; set; } = new Color(10, 41, 56);

    /// <summary>Decides which collidable instances block light.</summary>
    public Predicate<GameObject> OccluderFilter { get; set; } = Solids.Filter;

    /// <param name="worldWidth">Lit area width in world units — usually the room width.</param>
    /// <param name="worldHeight">Lit area height in world units — usually the room height.</param>
    public LightingLayer(float worldWidth, float worldHeight) : base("", false)
    {
        // Rejects non-finite or sub-pixel sizes, so worldWidth and worldHeight are always at least
        // 1 and the texel reciprocals stay finite.
        SetWorldSize(worldWidth, worldHeight);
    }

    /// <param name="worldBounds">Lit area in world coordinates — covers a split-screen subview exactly.</param>
    public LightingLayer(FloatRect worldBounds) : base("", false)
    {
        SetWorldBounds(worldBounds);
    }

    /// <summary>Darkness of the shading added over things with no light on them (0 = none, 1 = black).</summary>
    public float AmbientDarkness
    {
        get => ambientDarkness;
        set => ambientDarkness = Math.Clamp(value, 0f, 1f);
    }

    /// <summary>
    /// LOS rays fanned per light (16..2048). Finer softens shadow edges
    /// around solid corners at a per-frame raycast cost. Under a profile
    /// with <see cref="LightingProfile.AdaptiveRays"/> this is the ceiling
    /// only — smaller lights fan proportionally fewer rays.
    /// </summary>
    public int RaysPerLight
    {
        get => raysPerLight;
        set => raysPerLight = Math.Clamp(value, 16, 2048);
    }

    /// <summary>
    /// Brightness multiplier for glowing light objects (0..2). Glow quads
    /// ignore falloff, so keep them small.
    /// </summary>
    public float GlowStrength
    {
        get => glowStrength;
        set => glowStrength = Math.Clamp(value, 0f, 2f);
    }

    /// <summary>
    /// Edge rim intensity (0..1) — a subtle tinted band at the lit
    /// boundary, separating the light from the void behind it. 0
    /// disables it.
    /// </summary>
    public float RimStrength
    {
        get => rimStrength;
        set => rimStrength = Math.Clamp(value, 0f, 1f);
    }

    /// <summary>
    /// Breathing pulse amplitude (0..0.5): the darkness oscillates with the
    /// engine clock by ±this amount. 0 disables the pulse.
    /// </summary>
    public float PulseAmount
    {
        get => pulseAmount;
        set => pulseAmount = Math.Clamp(value, 0f, 0.5f);
    }

    /// <summary>
    /// The past-occluder dim cap: the brightest a ray that hit a solid can
    /// go after its <see cref="Light.Falloff"/> fade (0..1) — default 0.65.
    /// 1 disables the cap.
    /// </summary>
    public float BlockedEdgeBrightness
    {
        get => blockedEdgeBrightness;
        set => blockedEdgeBrightness = Math.Clamp(value, 0f, 1f);
    }

    /// <summary>
    /// How far light washes out past its lit area (0..1). The light map is
    /// drawn back additively, blurred and squared, so only bright light
    /// contributes. 0 disables the bleed.
    /// </summary>
    public float LightBleed
    {
        get => lightBleed;
        set => lightBleed = Math.Clamp(value, 0f, 1f);
    }

    /// <summary>For providers: appends the lights to stamp this frame. Null → no lights drawn.</summary>
    public Action<List<Light>>? LightProvider { get; set; }

    /// <summary>Rays cast during the last lit frame.</summary>
    public int RaysCastThisFrame { get; private set; }

    /// <summary>Rays that hit a solid occluder during the last lit frame.</summary>
    public int BlockedRaysThisFrame { get; private set; }

    /// <summary>True when the layer is enabled, the light map exists and the overlay shader is available.</summary>
    public bool IsActive => Enabled && lightMap != null && OverlayShader() != null;

    /// <summary>
    /// Resizes the lit area. The render texture is rebuilt on the next frame.
    /// </summary>
    public void SetWorldSize(float width, float height)
    {
        if (!float.IsFinite(width) || width < 1f || !float.IsFinite(height) || height < 1f)
        {
            throw new ArgumentOutOfRangeException(nameof(width),
                "The lighting world size must be at least 1×1 pixels.");
        }

        worldWidth = width;
        worldHeight = height;
    }

    /// <summary>
    /// The lit area's top-left in world coordinates: the origin given to
    /// <see cref="SetWorldBounds"/>, zero otherwise.
    /// </summary>
    public Vector2f WorldOrigin => new(worldOriginX, worldOriginY);

    /// <summary>
    /// The lit area in world coordinates — the light map is rendered through
    /// a <see cref="View"/> over it and stretched back across the same
    /// world-sized overlay.
    /// </summary>
    public FloatRect WorldBounds => new(worldOriginX, worldOriginY, worldWidth, worldHeight);

    /// <summary>
    /// Sets the lit area from its world rectangle (origin for subviews). The
    /// render texture is rebuilt on the next frame, like any other
    /// world-size change.
    /// </summary>
    public void SetWorldBounds(FloatRect bounds)
    {
        // Size is validated first, so an invalid rectangle throws before the origin changes and
        // the bounds never end up half-updated.
        SetWorldSize(bounds.Width, bounds.Height);
        worldOriginX = bounds.Left;
        worldOriginY = bounds.Top;
    }

    /// <summary>The profile last applied; null when quality was tuned by hand.</summary>
    public LightingProfile? ActiveProfile => activeProfile;

    /// <summary>
    /// Applies a <see cref="LightingProfile"/>: sets every tuning knob the
    /// profile owns in one call (ambient, smoothing, rim, glow, blocked dim,
    /// pulse, bleed, rays). Adaptive map scale, adaptive rays and the light
    /// cap are read from the profile at frame time. World size, bounds, and
    /// the LightProvider are left alone.
    /// </summary>
    public void Apply(LightingProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Validated before anything is assigned, so a rejected profile leaves every current
        // setting and activeProfile untouched.
        profile.Validate();

        // Set before the setters run; each setter still clamps, so an out-of-range profile value
        // is stored clamped rather than as given.
        activeProfile = profile;
        AmbientDarkness = profile.AmbientDarkness;
        Smooth = profile.Smooth;
        RimStrength = profile.RimStrength;
        GlowEnabled = profile.GlowEnabled;
        GlowStrength = profile.GlowStrength;
        GlowOcclusion = profile.GlowOcclusion;
        BlockedEdgeBrightness = profile.BlockedEdgeBrightness;
        PulseAmount = profile.PulseAmount;
        LightBleed = profile.LightBleed;
        RaysPerLight = profile.RaysPerLight;
    }

    /// <summary>
    /// Applies one of the shared <see cref="LightingProfiles"/> for
    /// <paramref name="quality"/>.
    /// </summary>
    public void Apply(LightingQuality quality) => Apply(LightingProfiles.Resolve(quality));

    /// <summary>
    /// Appends the lights to stamp this frame (forwards to
    /// <see cref="LightProvider"/> by default).
    /// </summary>
    protected virtual void GatherLights(List<Light> lights) =>
        LightProvider?.Invoke(lights);

    public override void Draw()
    {
        // Counters reset before any early return, so a disabled or light-free frame reports zero
        // instead of the previous frame's totals.
        RaysCastThisFrame = 0;
        BlockedRaysThisFrame = 0;

        if (!Enabled) return;

        Shader? overlayShader = OverlayShader();
        // The overlay shader is checked before the target, so a missing shader never creates a
        // render texture.
        if (overlayShader == null || !EnsureTarget()) return;

        gatheredLights.Clear();
        GatherLights(gatheredLights);
        if (gatheredLights.Count == 0) return;

        if (!autoProfileChecked)
        {
            autoProfileChecked = true;
            // Applying a profile here changes the map scale, but EnsureTarget already ran this
            // frame; the resized map is built on the next frame.
            if (activeProfile == null && Engine.Settings.EffectiveLightingQuality is { } quality)
            {
                Apply(quality);
            }
        }

        int cap = activeProfile?.MaxLights ?? int.MaxValue;
        // Lights past the profile cap are dropped in provider order, so the first MaxLights
        // appended are the ones kept.
        if (gatheredLights.Count > cap) gatheredLights.RemoveRange(cap, gatheredLights.Count - cap);

        RefreshOccluders();
        BuildLightMap();

        // Soft glow around glowing lights — a radial gradient generated on
        // the GPU, not clipped by occluders.
        if (GlowEnabled)
        {
            foreach (Light light in gatheredLights)
            {
                if (light.GlowRadius > 0f)
                {
                    // Passes occlude = false: light glows are never clipped by the map, unlike
                    // StampGlow. The glow colour falls back to the light's own colour when none is
                    // set.
                    DrawGlowQuad(light.Position, light.GlowRadius, light.GlowColor ?? light.Color,
                        GlowStrength, false);
                }
            }
        }

        if (lightBleed > 0f) DrawLightBleed();

        // Shader.CurrentTexture binds whatever texture the sprite draws with, so this stays valid
        // across map rebuilds and only needs setting once.
        if (!overlayTextureBound)
        {
            overlayShader.SetUniform("texture", Shader.CurrentTexture);
            overlayTextureBound = true;
        }

        overlayShader.SetUniform("time", Engine.ElapsedSeconds);
        overlayShader.SetUniform("darkness", AmbientDarkness);
        overlayShader.SetUniform("pulseAmount", PulseAmount);
        // One over the world size, not the map size, because the overlay sprite is scaled to world
        // units; e.g. an 800-wide world gives a texel of 0.00125.
        overlayShader.SetUniform("texel", new Glsl.Vec2(1f / worldWidth, 1f / worldHeight));
        overlayShader.SetUniform("shadowColor", ToVec3(ShadowColor));
        overlayShader.SetUniform("rimColor", ToVec3(RimColor));
        overlayShader.SetUniform("rimStrength", RimStrength);

        Engine.Target.Draw(overlaySprite,
            new RenderStates(BlendMode.Alpha, Transform.Identity, null, overlayShader));
    }

    /// <summary>
    /// Stamps an emissive glow at a world position, ignoring falloff, and
    /// clipped by occluders when <see cref="GlowOcclusion"/> is set and the
    /// light map is available. Use for lamp flames, burning items, hot metal
    /// — anything that should read as a light source itself.
    /// </summary>
    public bool StampGlow(Vector2f position, float radius, Color color, float strength = 1f)
    {
        // Unlike Draw, this does not check the overlay shader; it only needs the light map and the
        // glow shader.
        if (!Enabled || !GlowEnabled || lightMap == null || radius <= 0f) return false;

        return DrawGlowQuad(position, radius, color, strength * GlowStrength);
    }

    /// <summary>
    /// Binds the mask uniforms onto a glow-consuming shader: the fragment
    /// multiplies its output alpha by the light map sample at its own pixel,
    /// so whatever it draws is clipped by occluders — when
    /// <see cref="GlowOcclusion"/> is set and the light map is available;
    /// otherwise it neutralizes the mask and degrades to an unclipped glow.
    /// <paramref name="quadWorldRect"/> is the world rect the consuming
    /// shader's quad covers (the UV→world mapping base).
    /// </summary>
    public void BindMask(Shader shader, FloatRect quadWorldRect)
    {
        // The useMask flag is always written, so a shader reused after masking was turned off
        // stops sampling a stale mask.
        bool active = Enabled && GlowOcclusion && lightMap != null;
        shader.SetUniform("useMask", active ? 1f : 0f);
        if (!active) return;

        (Vector2f origin, Vector2f sizeInv) =
            LightingMath.MaskUvTransform(WorldBounds, MaskFlipY);
        shader.SetUniform("mask", lightMap!.Texture);
        shader.SetUniform("quadTopLeft", new Glsl.Vec2(quadWorldRect.Left, quadWorldRect.Top));
        shader.SetUniform("quadSize", new Glsl.Vec2(quadWorldRect.Width, quadWorldRect.Height));
        shader.SetUniform("maskOrigin", new Glsl.Vec2(origin.X, origin.Y));
        shader.SetUniform("maskSizeInv", new Glsl.Vec2(sizeInv.X, sizeInv.Y));
    }

    #region Internals

    // Reused across frames: the active room's collidable instances that the
    // occluder filter accepts.
    private void RefreshOccluders()
    {
        occluders.Clear();

        // Deleted or non-collidable instances are skipped even when the filter would accept them.
        List<GameObject> active = Engine.ActiveRoom.InstancesWithCollisionMask_SortedByCreation;
        for (int i = 0; i < active.Count; i++)
        {
            GameObject obj = active[i];
            if (obj.IsMarkedToBeDeleted || !obj.HasCollision || !OccluderFilter.Invoke(obj)) continue;
            occluders.Add(obj);
        }
    }

    private void BuildLightMap()
    {
        LightingProfile? profile = activeProfile;
        bool adaptive = profile is { AdaptiveRays: true };
        int maxRays = RaysPerLight;

        // Worst-case fan count across the frame's lights — sized once, so the
        // frame's rays never allocate (scratch grows to the high-water mark).
        int maxCount = 0;
        int totalVerts = 0;
        foreach (Light light in gatheredLights)
        {
            // Counts rays for every light, including zero-radius ones skipped below, so the sizing
            // is an upper bound on what the second pass writes.
            int rays = adaptive
                ? LightingMath.RaysForRadius(light.Radius, profile!.RayArcStep, profile.MinRaysPerLight, maxRays)
                : maxRays;
            if (rays > maxCount) maxCount = rays;
            totalVerts += LightingMath.FanVertexCount(rays, light.Falloff > 0f);
        }

        // All three per-ray arrays share one length and grow together, so indexing by ray is valid
        // in each.
        if (rayEnds.Length < maxCount)
        {
            rayEnds = new Vector2f[maxCount];
            rayColors = new Color[maxCount];
            rayInners = new Vector2f[maxCount];
        }

        if (fanBuffer.Length < totalVerts)
        {
            fanBuffer = new Vertex[totalVerts];
        }

        int vertexCount = 0;
        foreach (Light light in gatheredLights)
        {
            // A light with no radius casts no rays but can still glow, since the glow loop in Draw
            // does not check Radius.
            if (light.Radius <= 0f) continue;

            int rays = adaptive
                ? LightingMath.RaysForRadius(light.Radius, profile!.RayArcStep, profile.MinRaysPerLight, maxRays)
                : maxRays;

            // Only solids whose bounds touch the light's circle can shadow it.
            nearOccluders.Clear();
            for (int i = 0; i < occluders.Count; i++)
            {
                GameObject occluder = occluders[i];
                FloatRect bounds = occluder.CollisionMask.Bounds;
                // Cheap broad-phase test, so each ray is only tested against solids that can reach
                // the light's circle.
                if (!LightingMath.CircleIntersectsBounds(light.Position, light.Radius, bounds)) continue;

                // Only a positive OccluderRadius counts as a circle; zero or negative falls back
                // to box intersection against the bounds.
                float radius = occluder is ICircleOccluder circle && circle.OccluderRadius > 0f
                    ? circle.OccluderRadius
                    : 0f;
                Vector2f center = new(bounds.Left + bounds.Width * 0.5f, bounds.Top + bounds.Height * 0.5f);
                nearOccluders.Add(new NearOccluder(occluder, bounds, center, radius));
            }

            Color centerColor = LightingMath.Scale(light.Color, light.Intensity);
            bool usesFalloff = light.Falloff > 0f;
            for (int ray = 0; ray < rays; ray++)
            {
                // Angle is derived from the ray index alone, so the rays sweep the full circle
                // evenly and AppendLightFan can join neighbours into triangles.
                float angle = LightingMath.RayAngle(ray, rays);
                Vector2f dir = new(MathF.Cos(angle), MathF.Sin(angle));
                Vector2f end = light.Position + dir * light.Radius;
                float reach = light.Radius;
                // Unblocked rays fade to black at full radius; blocked rays keep some brightness
                // at the hit point, so shadow edges read as lit surfaces.
                Color endColor = Color.Black;
                if (TryNearestOccluder(light.Position, end, out LinecastHit hit))
                {
                    end = hit.Point;
                    reach = light.Radius * hit.Fraction;
                    // The fade at the hit fraction is capped by BlockedEdgeBrightness; e.g. a fade
                    // of 0.9 under the default 0.65 cap scales the centre colour by 0.65.
                    float edgeDim = MathF.Min(LightingMath.BlockedEdgeFade(hit.Fraction, light.Falloff),
                        BlockedEdgeBrightness);
                    endColor = LightingMath.Scale(centerColor, edgeDim);
                    BlockedRaysThisFrame++;
                }

                RaysCastThisFrame++;
                rayEnds[ray] = end;
                rayColors[ray] = endColor;
                if (usesFalloff)
                {
                    // The inner point is clamped to the reach, so a solid nearer than Falloff ×
                    // Radius cuts the fan core short instead of extending past the hit.
                    rayInners[ray] = light.Position + dir * MathF.Min(light.Falloff * light.Radius, reach);
                }
            }

            vertexCount = LightingMath.AppendLightFan(fanBuffer, vertexCount, light.Position, centerColor,
                rayEnds.AsSpan(0, rays), rayColors.AsSpan(0, rays),
                usesFalloff ? rayInners.AsSpan(0, rays) : Span<Vector2f>.Empty);
        }

        // Cleared and displayed even when no vertices were appended, so a frame whose lights all
        // have zero radius leaves the map fully black.
        lightMap!.Clear(Color.Black);
        if (vertexCount > 0)
        {
            // The light map's view is the world bounds, so fan vertices in world coordinates land
            // on the right texels at any map scale.
            lightMap.Draw(fanBuffer, 0, (uint)vertexCount, PrimitiveType.Triangles,
                new RenderStates(BlendPresets.ToBlendMode(LightBlend)));
        }
        lightMap.Display();
    }

    // Closest near occluder that blocks this ray: circle occluders are hit
    // as circles, everything else by its bounds.
    private bool TryNearestOccluder(Vector2f start, Vector2f end, out LinecastHit hit)
    {
        GameObject? best = null;
        Vector2f bestPoint = default;
        float bestFraction = float.PositiveInfinity;

        for (int i = 0; i < nearOccluders.Count; i++)
        {
            NearOccluder candidate = nearOccluders[i];
            // Both branches write the same out variables, so fraction holds the hit fraction
            // whichever shape was tested.
            bool crossed = candidate.Radius > 0
                ? LinecastMath.TryIntersectCircle(start, end, candidate.Center, candidate.Radius, out float fraction, out Vector2f point)
                : LinecastMath.TryIntersect(start, end, candidate.Bounds, out fraction, out point);
            // A strictly smaller fraction is required, so on ties the earlier occluder in the list
            // wins.
            if (!crossed || fraction >= bestFraction) continue;
            best = candidate.Object;
            bestFraction = fraction;
            bestPoint = point;
        }

        if (best is null)
        {
            hit = default;
            return false;
        }

        // The hit point is recomputed along the segment from the best fraction; the raw
        // intersection point is kept alongside it.
        hit = new LinecastHit(best, start + (end - start) * bestFraction, bestPoint, bestFraction);
        return true;
    }

    private readonly record struct NearOccluder(
        GameObject Object,
        FloatRect Bounds,
        Vector2f Center,
        float Radius);

    private bool DrawGlowQuad(Vector2f position, float radius, Color color, float strength,
        bool occlude = true)
    {
        Shader? glowShader = GlowShader();
        if (glowShader == null) return false;

        // Pulse ranges from 1 − 2·PulseAmount to 1; e.g. with 0.04 the glow swings between 0.92
        // and 1.0 at three radians per second.
        float pulse = 1f - PulseAmount + PulseAmount * MathF.Sin(Engine.ElapsedSeconds * 3f);
        // Colour alpha acts as a brightness scale here; the result is clamped, so GlowStrength
        // above 1 cannot push intensity past 1.
        float intensity = Math.Clamp(color.A / 255f * strength * pulse, 0f, 1f);

        Vector2f min = position - new Vector2f(radius, radius);
        float size = radius * 2f;
        glowQuad[0] = new Vertex(min, Color.White, new Vector2f(0f, 0f));
        glowQuad[1] = new Vertex(min + new Vector2f(size, 0f), Color.White, new Vector2f(1f, 0f));
        glowQuad[2] = new Vertex(min + new Vector2f(size, size), Color.White, new Vector2f(1f, 1f));
        glowQuad[3] = new Vertex(min + new Vector2f(0f, size), Color.White, new Vector2f(0f, 1f));

        // Requires the caller to opt in, GlowOcclusion to be set and a light map to exist; if any
        // is missing, the glow is drawn unclipped.
        bool masked = occlude && GlowOcclusion && lightMap != null;
        glowShader.SetUniform("useMask", masked ? 1f : 0f);
        if (masked)
        {
            (Vector2f origin, Vector2f sizeInv) =
                LightingMath.MaskUvTransform(WorldBounds, MaskFlipY);
            glowShader.SetUniform("mask", lightMap!.Texture);
            glowShader.SetUniform("quadTopLeft", new Glsl.Vec2(min.X, min.Y));
            glowShader.SetUniform("quadSize", new Glsl.Vec2(size, size));
            glowShader.SetUniform("maskOrigin", new Glsl.Vec2(origin.X, origin.Y));
            glowShader.SetUniform("maskSizeInv", new Glsl.Vec2(sizeInv.X, sizeInv.Y));
        }

        glowShader.SetUniform("glowColor", new Glsl.Vec4(
            color.R / 255f, color.G / 255f, color.B / 255f, intensity));
        // Additive blending, so overlapping glows brighten each other rather than covering one
        // another.
        Engine.Target.Draw(glowQuad, 0, 4, PrimitiveType.Quads,
            new RenderStates(BlendMode.Add, Transform.Identity, null, glowShader));
        return true;
    }

    // Draws the light map back additively, blurred and squared, so bright
    // light washes out past its edges.
    private void DrawLightBleed()
    {
        // Guards the path where the target failed and the sprite was released.
        if (overlaySprite == null) return;

        Shader? bleedShader = BleedShader();
        if (bleedShader == null)
        {
            // Without the shader, fall back to a plain additive overlay
            // scaled by the bleed amount.
            byte washOut = (byte)Math.Clamp(lightBleed * 255f, 0f, 255f);
            // The sprite's colour is restored afterwards because the overlay pass draws the same
            // shared sprite.
            Color saved = overlaySprite.Color;
            overlaySprite.Color = new Color(washOut, washOut, washOut, 255);
            Engine.Target.Draw(overlaySprite, new RenderStates(BlendMode.Add));
            overlaySprite.Color = saved;
            return;
        }

        // Rebound every call because the bleed shader is not tracked by overlayTextureBound.
        bleedShader.SetUniform("texture", Shader.CurrentTexture);
        bleedShader.SetUniform("texel", new Glsl.Vec2(1f / worldWidth, 1f / worldHeight));
        bleedShader.SetUniform("bleed", lightBleed);
        Engine.Target.Draw(overlaySprite,
            new RenderStates(BlendMode.Add, Transform.Identity, null, bleedShader));
    }

    // Resolved lazily, shader availability can change after the layer is
    // constructed.
    private Shader? OverlayShader()
    {
        if (!overlayShaderResolved)
        {
            overlayShaderCache =
                Shaders.GetFragmentFromSource("lighting.overlay", "uniform sampler2D texture;\nuniform float time;\nuniform float darkness;\nuniform float pulseAmount;\nuniform vec2 texel;\nuniform vec3 shadowColor;\nuniform vec3 rimColor;\nuniform float rimStrength;\n\nvoid main()\n{\n    vec2 uv = gl_TexCoord[0].xy;\n    vec2 spread = texel * 3.0;\n    float light = texture2D(texture, uv).r * 0.28;\n    light += texture2D(texture, uv + vec2(spread.x, 0.0)).r * 0.12;\n    light += texture2D(texture, uv - vec2(spread.x, 0.0)).r * 0.12;\n    light += texture2D(texture, uv + vec2(0.0, spread.y)).r * 0.12;\n    light += texture2D(texture, uv - vec2(0.0, spread.y)).r * 0.12;\n    light += texture2D(texture, uv + spread).r * 0.06;\n    light += texture2D(texture, uv - spread).r * 0.06;\n    light += texture2D(texture, uv + vec2(spread.x, -spread.y)).r * 0.06;\n    light += texture2D(texture, uv + vec2(-spread.x, spread.y)).r * 0.06;\n    float shadow = 1.0 - smoothstep(0.025, 0.78, light);\n    float breathe = 1.0 - pulseAmount + pulseAmount * sin(time * 1.7);\n    float boundary = smoothstep(0.035, 0.12, light)\n        * (1.0 - smoothstep(0.18, 0.38, light));\n    vec3 finalTint = mix(shadowColor, rimColor, boundary * rimStrength);\n    float alpha = shadow * darkness * breathe + boundary * 0.035;\n    gl_FragColor = vec4(finalTint, alpha);\n}");
            overlayShaderResolved = true;
        }
        return overlayShaderCache;
    }

    private Shader? GlowShader()
    {
        if (!glowShaderResolved)
        {
            glowShaderCache = Shaders.GetFragmentFromSource("lighting.glow", "uniform sampler2D mask;\nuniform vec2 quadTopLeft;\nuniform vec2 quadSize;\nuniform vec2 maskOrigin;\nuniform vec2 maskSizeInv;\nuniform vec4 glowColor;\nuniform float useMask;\n\nvoid main()\n{\n    vec2 uv = gl_TexCoord[0].xy;\n    float d = distance(uv, vec2(0.5));\n    float falloff = 1.0 - smoothstep(0.02, 0.5, d);\n    falloff *= falloff;\n    float lit = 1.0;\n    if (useMask > 0.5)\n    {\n        vec2 world = quadTopLeft + uv * quadSize;\n        lit = texture2D(mask, (world - maskOrigin) * maskSizeInv).r;\n    }\n    gl_FragColor = vec4(glowColor.rgb, glowColor.a * falloff * lit);\n}");
            glowShaderResolved = true;
        }
        return glowShaderCache;
    }

    private Shader? BleedShader()
    {
        if (!bleedShaderResolved)
        {
            bleedShaderCache = Shaders.GetFragmentFromSource("lighting.bleed", "uniform sampler2D texture;\nuniform float bleed;\nuniform vec2 texel;\n\nvoid main()\n{\n    vec2 uv = gl_TexCoord[0].xy;\n    vec2 spread = texel * 3.25;\n    vec3 light = texture2D(texture, uv).rgb * 0.28;\n    light += texture2D(texture, uv + vec2(spread.x, 0.0)).rgb * 0.12;\n    light += texture2D(texture, uv - vec2(spread.x, 0.0)).rgb * 0.12;\n    light += texture2D(texture, uv + vec2(0.0, spread.y)).rgb * 0.12;\n    light += texture2D(texture, uv - vec2(0.0, spread.y)).rgb * 0.12;\n    light += texture2D(texture, uv + spread).rgb * 0.06;\n    light += texture2D(texture, uv - spread).rgb * 0.06;\n    light += texture2D(texture, uv + vec2(spread.x, -spread.y)).rgb * 0.06;\n    light += texture2D(texture, uv + vec2(-spread.x, spread.y)).rgb * 0.06;\n    vec3 soft = light * light; // concentrate the glow near each light\n    gl_FragColor = vec4(soft * bleed, 1.0);\n}");
            bleedShaderResolved = true;
        }
        return bleedShaderCache;
    }

    private bool EnsureTarget()
    {
        // Profile-driven map scale: an adaptive profile picks the scale from
        // the world size; otherwise the profile's own scale, or 1 without a
        // profile.
        LightingProfile? profile = activeProfile;
        // An adaptive profile derives the scale from the world size; otherwise the profile's fixed
        // scale is used, or 1 with no profile.
        float scaleBase = profile != null
            ? profile.AdaptiveMapScale
                ? LightingMath.MapScaleForWorld(worldWidth, worldHeight,
                    profile.TargetLightMapTexels, profile.MapQualityScale)
                : profile.MapQualityScale
            : 1f;
        // The engine's quality scale multiplies the base, and the product is held to 0.01–2 so the
        // map is never empty or unbounded.
        float scale = Math.Clamp(
            scaleBase * Engine.Settings.EffectiveLightingQualityScale,
            0.01f, 2f);
        (uint width, uint height) = LightingMath.MapSize(worldWidth, worldHeight, scale);

        // The fast path also compares world size and origin, because the sprite's scale and
        // position and the map's view depend on them.
        if (lightMap != null && lightMap.Size.X == width && lightMap.Size.Y == height &&
            mapSmooth == Smooth && mapWorldWidth == worldWidth && mapWorldHeight == worldHeight &&
            mapWorldOriginX == worldOriginX && mapWorldOriginY == worldOriginY) return true;
        // After a failure, never retries until ReleaseTargets clears the latch.
        if (targetUnavailable) return false;

        try
        {
            // The sprite is released before the texture it draws from.
            overlaySprite?.Dispose();
            lightMap?.Dispose();

            lightMap = new RenderTexture(width, height) { Smooth = Smooth };
            lightMap.SetView(new View(WorldBounds));

            Sprite sprite = new(lightMap.Texture);
            sprite.Position = WorldOrigin;
            // Stretches the scaled map back over the world; e.g. a 1600-wide world with a
            // 400-texel map gives a sprite scale of 4.
            sprite.Scale = new Vector2f(worldWidth / width, worldHeight / height);
            overlaySprite = sprite;
            mapSmooth = Smooth;
            mapWorldWidth = worldWidth;
            mapWorldHeight = worldHeight;
            mapWorldOriginX = worldOriginX;
            mapWorldOriginY = worldOriginY;
            return true;
        }
        catch (Exception exception)
        {
            // No render texture backend (headless test hosts) — run the game
            // without lighting rather than failing the room.
            targetUnavailable = true;
            // Clears both shared fields so later checks for null see the failure instead of a
            // disposed object.
            lightMap?.Dispose();
            overlaySprite?.Dispose();
            lightMap = null;
            overlaySprite = null;
            Log.Warn($"Dynamic lighting disabled (render texture unavailable): {exception.Message}");
            return false;
        }
    }

    /// <summary>
    /// Resets the shared state, including the failure latch, so the next lit frame rebuilds the map
    /// from scratch.
    /// </summary>
    internal static void ReleaseTargets()
    {
        overlaySprite?.Dispose();
        lightMap?.Dispose();
        overlaySprite = null;
        lightMap = null;
        targetUnavailable = false;
        overlayTextureBound = false;
        // The size and origin snapshots are zeroed so the next comparison cannot match a released
        // map.
        mapWorldWidth = mapWorldHeight = 0;
        mapWorldOriginX = mapWorldOriginY = 0;
    }

    private static Glsl.Vec3 ToVec3(Color color) =>
        new(color.R / 255f, color.G / 255f, color.B / 255f);

    #endregion
}
