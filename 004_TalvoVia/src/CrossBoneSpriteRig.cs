/*
 * Builds one batch of textured, tinted quads per frame for skeleton-style actors and draws it in a
 * single call. Call Begin first each frame: it sets the cull rectangle and rewinds the shared
 * vertex buffer. The three Add methods then turn world-space bone positions in metres into screen
 * space. Each is shifted by the actor's screen origin and turned by the actor's rotation before a
 * quad is appended. Draw sends the filled part of the buffer as Quads.
 */
using System;
using SFML.Graphics;
using SFML.System;

namespace TalvoVia;

public sealed class CrossBoneSpriteRig
{
    private FloatRect cullView;
    private int count;
    /// <summary>
    /// Kept across frames and reused; Begin only rewinds count, so the array never shrinks.
    /// </summary>
    private Vertex[] vertices = new Vertex[CrossBoneProjection.MaxQuadVertices(64)];
    public float CullMargin { get; set; } = 64f;

    public CrossBoneSpriteRig(float pixelsPerMetre)
    {
        PixelsPerMetre = pixelsPerMetre;
    }

    public float PixelsPerMetre { get; set; }
    /// <summary>
    /// Counts quads by dividing vertices by four, e.g. 12 vertices give 3.
    /// </summary>
    public int BoneCount => count / 4;
    public int LastDrawnVertexCount { get; private set; }

    /// <summary>
    /// Must run before any Add in a frame, or new quads are appended after the last frame's ones.
    /// </summary>
    public void Begin(FloatRect worldView)
    {
        cullView = DrawCulling.ExpandView(worldView, CullMargin);
        count = 0;
    }

    /// <summary>
    /// Only tests the actor's bounding square against the cull view; the Add methods never cull, so
    /// callers skip hidden actors themselves. With view (0,0,800,600) and margin 64 the cull view
    /// is (-64,-64,928,728). An actor at (-80,100) with radius 20 gives bounds (-100,80,40,40),
    /// whose right edge -60 is inside that view, so it counts as visible.
    /// </summary>
    public bool IsActorVisible(Vector2f originScreen, float radiusPixels)
    {
        if (!float.IsFinite(originScreen.X) || !float.IsFinite(originScreen.Y) || !float.IsFinite(radiusPixels))
            return false;
        // A negative radius is treated as its size.
        var radius = MathF.Abs(radiusPixels);
        return DrawCulling.Intersects(new FloatRect(originScreen.X - radius, originScreen.Y - radius, radius * 2f, radius * 2f), cullView);
    }

    public void AddBone(Vector2f actorOriginScreen, in CrossBoneBone bone, Color tint, float actorRotationDegrees = 0f)
    {
        // Grows to the larger of double the length and the exact need before appending, so the
        // quad always fits.
        if (count + 4 > vertices.Length)
            Array.Resize(ref vertices, Math.Max(vertices.Length * 2, count + 4));
        // The bone's offset from the actor origin is rotated with the actor, so the bone swings
        // around that origin.
        var rotatedOffset = CrossBoneProjection.RotateOffset(
            CrossBoneProjection.ToScreenOffset(bone.WorldX, bone.WorldY, PixelsPerMetre), actorRotationDegrees);
        var rotation = CrossBoneProjection.ToScreenRotationDegrees(bone.QuatX, bone.QuatY, bone.QuatZ, bone.QuatW) + actorRotationDegrees;
        var origin = new Vector2f(actorOriginScreen.X + rotatedOffset.X, actorOriginScreen.Y + rotatedOffset.Y);
        count += CrossBoneProjection.AppendBoneQuad(vertices, count, origin, bone.LengthPixels, bone.ThicknessPixels, rotation, bone.Source, tint);
    }

    /// <summary>
    /// Adds a bone as an explicit pixel line from one screen-space joint to another.
    /// </summary>
    public void AddBoneSegment(Vector2f actorOriginScreen, float fromWorldX, float fromWorldY, float toWorldX, float toWorldY, float thicknessPixels, Color tint, float actorRotationDegrees = 0f)
    {
        if (count + 4 > vertices.Length)
            Array.Resize(ref vertices, Math.Max(vertices.Length * 2, count + 4));
        var fromRaw = CrossBoneProjection.RotateOffset(CrossBoneProjection.ToScreenOffset(fromWorldX, fromWorldY, PixelsPerMetre), actorRotationDegrees);
        var toRaw = CrossBoneProjection.RotateOffset(CrossBoneProjection.ToScreenOffset(toWorldX, toWorldY, PixelsPerMetre), actorRotationDegrees);
        var from = new Vector2f(actorOriginScreen.X + fromRaw.X, actorOriginScreen.Y + fromRaw.Y);
        var to = new Vector2f(actorOriginScreen.X + toRaw.X, actorOriginScreen.Y + toRaw.Y);
        count += CrossBoneProjection.AppendSegmentQuad(vertices, count, from, to, thicknessPixels, default, tint);
    }

    public void AddBoneSprite(
        Vector2f actorOriginScreen,
        float boneWorldX,
        float boneWorldY,
        float boneRotationDegrees,
        Vector2f sizePixels,
        Vector2f originPixels,
        IntRect source,
        Color tint,
        float actorRotationDegrees = 0f)
    {
        if (count + 4 > vertices.Length)
            Array.Resize(ref vertices, Math.Max(vertices.Length * 2, count + 4));
        var rotatedOffset = CrossBoneProjection.RotateOffset(
            CrossBoneProjection.ToScreenOffset(boneWorldX, boneWorldY, PixelsPerMetre), actorRotationDegrees);
        var origin = new Vector2f(actorOriginScreen.X + rotatedOffset.X, actorOriginScreen.Y + rotatedOffset.Y);
        count += CrossBoneProjection.AppendSpriteQuad(vertices, count, origin, sizePixels, originPixels, boneRotationDegrees + actorRotationDegrees, source, tint);
    }

    /// <summary>
    /// A null sheet draws untextured quads with default states.
    /// </summary>
    public void Draw(RenderTarget target, Texture? sheet = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Set before the empty check, so an empty frame reports zero.
        LastDrawnVertexCount = count;
        if (count == 0) return;
        var states = sheet is null ? RenderStates.Default : new RenderStates(sheet);
        target.Draw(vertices, 0, (uint)count, PrimitiveType.Quads, states);
    }
}
