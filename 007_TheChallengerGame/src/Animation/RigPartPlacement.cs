using System;
using CombatCore.Attacks;

namespace TheChallenger.Game.Animation;

/// <summary>
/// Places a rig part (a weapon or cosmetic) on its bone in sprite pixels: anchor, heading, scale and mirroring,
/// with weapons optionally fitted to span the bone to their aim point.
/// </summary>
public static class RigPartPlacement
{
    /// <summary>
    /// The shortest a fitted weapon is drawn, as a fraction of its painted length.
    /// </summary>
    public const float MinFit = 0.6f;

    /// <summary>
    /// The longest a fitted weapon is drawn, as a multiple of its painted length.
    /// </summary>
    public const float MaxFit = 1.6f;

    /// <summary>
    /// The offset of a weapon that has left the hand: a fifth of the radius forward and 1.8 radii to the
    /// side of the hand it left, turned to the facing.
    /// </summary>
    public static (float X, float Y) DroppedWeaponOffset(float radius, bool left, float facing)
    {
        // Left hand drops to the negative side. With radius 10 and facing 0 the offset is (2,
        // -18); the right hand gives (2, 18).
        return Rotate(radius * 0.2f, radius * (left ? -1.8f : 1.8f), facing);
    }

    /// <summary>
    /// The weapon-length factor across a swing: shortening from 1 toward <see cref="MinFit"/> through the
    /// wind-up, growing back from <see cref="MinFit"/> toward 1 through the strike, and 1 otherwise. Only
    /// cleaves, plunges and a few named attacks are fitted; all others draw the art whole.
    /// </summary>
    public static float WeaponLength(string clip, SwingSample? swing)
    {
        // Matching is ordinal and case-sensitive, so "Cleave" in a clip name is not fitted. The
        // three named clips must match exactly.
        bool fitted = clip.Contains("cleave", StringComparison.Ordinal)
            || clip.Contains("plunge", StringComparison.Ordinal)
            || clip == "attack_axe_1"
            || clip == "attack_mace_1"
            || clip == "attack_greatsword_2";
        // A fitted clip with no swing sample draws at full length.
        if (!fitted || swing is not { } v)
            return 1f;
        // Progress outside 0..1 is clamped, so the factor stays within MinFit..1.
        float t = Math.Clamp(v.Progress, 0f, 1f);
        // With MinFit 0.6 and t = 0.5, the wind-up gives 0.8 and the strike gives 0.8. Both stages
        // meet at 0.6 where one ends and the other begins, so the length does not jump.
        return v.Stage switch
        {
            SwingStage.Windup => 1f - (1f - MinFit) * t,
            SwingStage.Strike => MinFit + (2f - MinFit - 1f) * t,
            _ => 1f,
        };
    }

    /// <summary>
    /// Returns the anchor, the full rotation, the signed scales, the screen heading (without the
    /// part's own rotation) and the reach to the aim in pixels.
    /// </summary>
    public static RigPartPlace Place(in RigPartInput input)
    {
        float ppm = input.PixelsPerRigMetre;

        // The part's rig-space joint in sprite pixels, the y axis flipped.
        float ax = input.BoneX * ppm;
        // Rig y points up and sprite y points down, hence the negation. The aim point below gets
        // the same flip so both share one space.
        float ay = -input.BoneY * ppm;

        // A part with an aim point turns to face it; otherwise it keeps the bone's heading.
        float rotation = ScreenYawDegrees(input.QuatX, input.QuatY, input.QuatZ, input.QuatW);
        float reach = 0f;
        if (input.HasAim)
        {
            float dx = input.AimX * ppm - ax;
            float dy = -input.AimY * ppm - ay;
            reach = MathF.Sqrt(dx * dx + dy * dy);
            // An aim on the joint itself has no direction. The bone's heading is kept rather than
            // taking atan2 of a zero vector.
            if (reach > 1e-4f)
                rotation = MathF.Atan2(dy, dx) * 180f / MathF.PI;
        }

        // The authored size: the art's scale times the part's own.
        float baseScale = input.ArtScale * input.PartScale;

        // A fitted part is stretched so its drawn length spans the joint to the aim, within MinFit..MaxFit.
        float fit = 1f;
        // Fitting needs a real aim and painted length. Otherwise fit stays 1 and reach does not
        // rescale the part.
        if (input.FitToBone && input.HasAim && input.PaintedLength > 0f)
        {
            // ScaleX is included, so the fit corrects the length actually drawn. Reach 120 over a
            // drawn length of 100 gives 1.2.
            float drawnLength = input.PaintedLength * baseScale * input.ScaleX;
            if (drawnLength > 1e-4f)
                fit = Math.Clamp(reach / drawnLength, MinFit, MaxFit);
        }
        // The facing is added after the aim angle, so the aim is measured in the body's frame and
        // then turned to the screen.
        float screenRotation = rotation + input.FacingDegrees;

        // A part mirrors before it turns, so its own ± offsets keep their direction
        // whichever way the body faces. The offset is authored in the part's own coordinates.
        float flip = input.Mirror ? -1f : 1f;
        // Only the joint is turned by the facing. The offset below turns by the full screen
        // rotation, which already includes the facing.
        var (anchorX, anchorY) = Rotate(ax, ay, input.FacingDegrees);

        // The flip applies to the across offset before rotation. A mirrored part's across offset
        // therefore stays on the same side relative to its own heading.
        var (relX, relY) = Rotate(input.OffsetAlong * baseScale, input.OffsetAcross * baseScale * flip, screenRotation);
        return new RigPartPlace(
            anchorX + relX,
            anchorY + relY,
            screenRotation + input.RotationDegrees,
            baseScale * input.ScaleX * fit,
            baseScale * input.ScaleY * flip,
            screenRotation,
            reach);
    }

    /// <summary>
    /// The bone's in-plane heading in degrees: the quaternion's yaw about the vertical axis, sign flipped
    /// for the screen's downward y.
    /// </summary>
    public static float ScreenYawDegrees(float x, float y, float z, float w)
        => -MathF.Atan2(2f * (w * z + x * y), 1f - 2f * (y * y + z * z)) * 180f / MathF.PI;

    public static (float X, float Y) Rotate(float x, float y, float degrees)
    {
        float rad = degrees * MathF.PI / 180f;
        float cos = MathF.Cos(rad);
        float sin = MathF.Sin(rad);
        // This is a counter-clockwise rotation in standard axes. With y pointing down it turns
        // clockwise on screen.
        return (x * cos - y * sin, x * sin + y * cos);
    }

    /// <summary>
    /// The effect for a part: the declared effect string when it is recognised, otherwise one inferred from
    /// the bone slot the part rides on, or <see cref="RigPartEffect.None"/>.
    /// </summary>
    public static RigPartEffect EffectFor(string? declared, string boneSlot)
    {
        // An unrecognised declared string falls through to the slot inference rather than yielding
        // None.
        if (declared is not null && ParseEffect(declared) is { } parsed)
            return parsed;
        if (boneSlot.Equals("core", StringComparison.OrdinalIgnoreCase)) return RigPartEffect.Torso;
        if (boneSlot.Equals("head", StringComparison.OrdinalIgnoreCase)) return RigPartEffect.Head;
        if (boneSlot.StartsWith("upper-arm-", StringComparison.OrdinalIgnoreCase)
            || boneSlot.StartsWith("forearm-", StringComparison.OrdinalIgnoreCase)) return RigPartEffect.Arm;
        if (boneSlot.StartsWith("hand-", StringComparison.OrdinalIgnoreCase)) return RigPartEffect.Hand;
        return RigPartEffect.None;
    }

    /// <summary>
    /// Case is ignored via invariant lowering. Null means unrecognised, which EffectFor
    /// distinguishes from an explicit "none".
    /// </summary>
    public static RigPartEffect? ParseEffect(string value)
        => value.ToLowerInvariant() switch
        {
            "none" => RigPartEffect.None,
            "torso" => RigPartEffect.Torso,
            "head" => RigPartEffect.Head,
            "arm" => RigPartEffect.Arm,
            "hand" => RigPartEffect.Hand,
            _ => null,
        };
}
