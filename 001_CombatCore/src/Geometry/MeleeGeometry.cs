/*
 * Melee hit tests and aim helpers in the horizontal plane, where a Vector2's Y holds the world Z.
 * Hits routes a weapon shape to one of four tests: a circle around the attacker (Radial), a
 * slab-bounded trapezoid, a cone (Wedge), or, for any other kind, a capsule. The capsule test
 * builds its segment through MeleeTelegraphGeometry.CreateCapsule and measures the target's
 * distance to that segment. Every tuned method has an overload that passes MeleeTuning.Default,
 * and a null tuning throws ArgumentNullException. The class is static and keeps no state, so calls
 * can come in any order.
 */
using System.Numerics;

namespace CombatCore.Geometry;

public static class MeleeGeometry
{
    /// <summary>
    /// Zero-length or non-finite input falls back to facing +Y (forward) rather than throwing or
    /// yielding NaN.
    /// </summary>
    public static Vector2 NormalizeDirection(Vector2 direction) => MeleeTelegraphGeometry.NormalizeDirection(direction);

    public static Vector3 ResolveFacingToTarget(Vector3 origin, Vector3 targetPosition, Vector3 facingFallback)
    {
        // Height is dropped so the facing stays level. Example: origin (0,5,0) and target (3,0,4)
        // give (3,0,4), normalized to (0.6,0,0.8). Offsets of 0.01 or less return the fallback
        // exactly as passed, without normalizing it.
        Vector3 delta = targetPosition - origin;
        delta.Y = 0f;
        return delta.LengthSquared() > 0.0001f ? Vector3.Normalize(delta) : facingFallback;
    }

    /// <summary>Hit test for any weapon shape. Dispatches on <see cref="MeleeWeaponShape.Kind"/>.</summary>
    public static bool Hits(
        Vector2 attackerPos,
        Vector2 direction,
        Vector2 targetPos,
        float targetRadius,
        in MeleeWeaponShape shape)
        => Hits(attackerPos, direction, targetPos, targetRadius, in shape, MeleeTuning.Default);

    /// <summary>
    /// Only Radial and the capsule default use effectivePadding. Trapezoid and Wedge get the tuning
    /// and build their own padding from shape.HitPadding, so ToleranceBonus does not reach them.
    /// </summary>
    public static bool Hits(
        Vector2 attackerPos,
        Vector2 direction,
        Vector2 targetPos,
        float targetRadius,
        in MeleeWeaponShape shape,
        MeleeTuning tuning)
    {
        ArgumentNullException.ThrowIfNull(tuning);
        float effectivePadding = shape.HitPadding + shape.ToleranceBonus(tuning);
        return shape.Kind switch
        {
            MeleeShapeKind.Radial => IsTargetInRadialCircle(attackerPos, targetPos, targetRadius, in shape, effectivePadding),
            MeleeShapeKind.Trapezoid => IsTargetInTrapezoid(attackerPos, direction, targetPos, targetRadius, in shape, tuning),
            MeleeShapeKind.Wedge => IsTargetInWedge(attackerPos, direction, targetPos, targetRadius, in shape, tuning),
            _ => CapsuleOverlapsCircle(
                attackerPos, direction, targetPos, targetRadius,
                shape.Offset, shape.Length, shape.Width, shape.LateralOffset,
                shape.TargetRadiusFactor, effectivePadding),
        };
    }

    /// <summary>
    /// The capsule is sized from the tuning's Slash values instead of a weapon shape, so no
    /// ToleranceBonus is added.
    /// </summary>
    public static bool HitsBaseline(Vector2 attackerPos, Vector2 direction, Vector2 targetPos, float targetRadius)
        => HitsBaseline(attackerPos, direction, targetPos, targetRadius, MeleeTuning.Default);

    public static bool HitsBaseline(Vector2 attackerPos, Vector2 direction, Vector2 targetPos, float targetRadius, MeleeTuning tuning)
    {
        ArgumentNullException.ThrowIfNull(tuning);
        return CapsuleOverlapsCircle(attackerPos, direction, targetPos, targetRadius,
            tuning.SlashOffset, tuning.SlashLength, tuning.SlashWidth, tuning.SlashLateralOffset,
            tuning.SlashTargetRadiusFactor, tuning.SlashHitPadding);
    }

    /// <summary>
    /// Plunge shockwave impacts at the mover's ground-contact midpoint. The downward
    /// strike keeps that vertical contact footprint, then adds a short horizontal
    /// displacement in the actor's movement direction. This gives the presentation a
    /// readable force axis without delaying or changing damage.
    /// </summary>
    public static Vector2 ResolvePlungeImpactCenter(Vector2 origin, Vector2 movementDirection, in MeleeWeaponShape shape)
        => ResolvePlungeImpactCenter(origin, movementDirection, in shape, MeleeTuning.Default);

    /// <summary>
    /// Returns origin unchanged when movement is too small or non-finite. Otherwise it moves origin
    /// a capped distance along the movement axis, whatever the movement's magnitude.
    /// </summary>
    public static Vector2 ResolvePlungeImpactCenter(
        Vector2 origin,
        Vector2 movementDirection,
        in MeleeWeaponShape shape,
        MeleeTuning tuning)
    {
        ArgumentNullException.ThrowIfNull(tuning);
        float lengthSq = movementDirection.LengthSquared();
        if (lengthSq <= tuning.PlungeMovementOffsetInputThresholdSq || float.IsNaN(lengthSq) || float.IsInfinity(lengthSq))
        {
            return origin;
        }

        // Reach is floored at 0.05 so that zero or negative shape sizes still give a positive base
        // before the fraction is applied.
        float shapeReach = MathF.Max(0.05f, shape.Offset + shape.Length + shape.Width * 0.5f);
        // Example: Offset 0.5, Length 1 and Width 1 give a reach of 2.0. With a fraction of 0.25
        // and a max of 0.4, the offset is min(0.4, 0.5) = 0.4.
        float offset = MathF.Min(
            tuning.PlungeMovementOffsetMax,
            shapeReach * tuning.PlungeMovementOffsetRadiusFraction);
        // A zero or negative max or fraction disables the shift.
        if (offset <= 0f)
        {
            return origin;
        }

        Vector2 movementAxis = movementDirection / MathF.Sqrt(lengthSq);
        return origin + movementAxis * offset;
    }

    /// <summary>
    /// Player plunge impacts need to represent the body travel that just happened, not just
    /// whatever desired movement input is held on the impact frame. Prefer the actual physics
    /// delta, then the body velocity, before falling back to input.
    /// </summary>
    public static Vector2 ResolvePlungeMotionVector(
        Vector2 physicalBodyDelta,
        Vector2 physicalVelocity,
        Vector2 inputDirection)
        => ResolvePlungeMotionVector(physicalBodyDelta, physicalVelocity, inputDirection, MeleeTuning.Default);

    /// <summary>
    /// Sources are tried in a fixed priority: body delta against its own threshold, then velocity
    /// against the same threshold ResolvePlungeImpactCenter uses, then input. Input comes back as
    /// given even when it is zero or non-finite, and the impact-center check then rejects it.
    /// </summary>
    public static Vector2 ResolvePlungeMotionVector(
        Vector2 physicalBodyDelta,
        Vector2 physicalVelocity,
        Vector2 inputDirection,
        MeleeTuning tuning)
    {
        ArgumentNullException.ThrowIfNull(tuning);
        if (IsUsablePlungeMotionVector(physicalBodyDelta, tuning.PlungePhysicalDeltaThresholdSq))
        {
            return physicalBodyDelta;
        }

        if (IsUsablePlungeMotionVector(physicalVelocity, tuning.PlungeMovementOffsetInputThresholdSq))
        {
            return physicalVelocity;
        }

        return inputDirection;
    }

    /// <summary>
    /// NaN and infinity are rejected explicitly, because a NaN length fails the &gt; comparison but
    /// an infinite one would pass it.
    /// </summary>
    private static bool IsUsablePlungeMotionVector(Vector2 motion, float thresholdSq)
    {
        float lengthSquared = motion.LengthSquared();
        return lengthSquared > thresholdSq && !float.IsNaN(lengthSquared) && !float.IsInfinity(lengthSquared);
    }

    /// <summary>
    /// Ignores direction entirely and hits anything within one summed reach. Example: Offset 0.5,
    /// Length 1.5, Width 1, target radius 0.4 with factor 1, and padding 0.1 give a reach of 3.0. A
    /// target at (2,2) from the attacker is about 2.83 away, so it is hit.
    /// </summary>
    private static bool IsTargetInRadialCircle(
        Vector2 attackerPos,
        Vector2 targetPos,
        float targetRadius,
        in MeleeWeaponShape shape,
        float effectivePadding)
    {
        float reach = shape.Offset + shape.Length + shape.Width * 0.5f +
                      MathF.Max(0f, targetRadius) * shape.TargetRadiusFactor +
                      effectivePadding;
        float dx = targetPos.X - attackerPos.X;
        float dz = targetPos.Y - attackerPos.Y;
        return dx * dx + dz * dz <= reach * reach;
    }

    public static bool IsTargetInTrapezoid(
        Vector2 attackerPos,
        Vector2 direction,
        Vector2 targetPos,
        float targetRadius,
        in MeleeWeaponShape shape)
        => IsTargetInTrapezoid(attackerPos, direction, targetPos, targetRadius, in shape, MeleeTuning.Default);

    /// <summary>
    /// The target is expressed in a frame whose origin is shifted by Offset and LateralOffset.
    /// Longitudinal runs along the facing and lateral along side, which is +X when facing +Y. A
    /// negative target radius, factor or padding is clamped to zero before use.
    /// </summary>
    public static bool IsTargetInTrapezoid(
        Vector2 attackerPos,
        Vector2 direction,
        Vector2 targetPos,
        float targetRadius,
        in MeleeWeaponShape shape,
        MeleeTuning tuning)
    {
        ArgumentNullException.ThrowIfNull(tuning);

        Vector2 normalizedDirection = MeleeTelegraphGeometry.NormalizeDirection(direction);
        Vector2 side = new(normalizedDirection.Y, -normalizedDirection.X);
        Vector2 origin = attackerPos + normalizedDirection * shape.Offset + side * shape.LateralOffset;
        Vector2 relativePos = targetPos - origin;

        float longitudinal = Vector2.Dot(relativePos, normalizedDirection);
        float lateral = Vector2.Dot(relativePos, side);

        float clampedTargetRadius = MathF.Max(0f, targetRadius);
        float radiusPadding =
            clampedTargetRadius * MathF.Max(0f, shape.TargetRadiusFactor) +
            MathF.Max(0f, shape.HitPadding);

        // Near and far ends bracket the trapezoid. Targets just behind the actor
        // can still clip in if their radius reaches the attack volume.
        if (longitudinal < -radiusPadding) return false;
        // Both ends are widened by radiusPadding, so a target's edge can overlap the near or far
        // end.
        if (longitudinal > shape.Length + radiusPadding) return false;

        // Width grows from the near end to the far end. fraction=0 gives a
        // triangle pointing at the actor; higher fractions widen the near end.
        float backWidthFraction = MathF.Max(0f, tuning.TrapezoidBackWidthFraction);
        // With a zero length, progress is 0 and the whole shape uses the near-end width. Targets
        // behind the origin also clamp to progress 0.
        float progress = shape.Length > 0f ? longitudinal / shape.Length : 0f;
        float progressClamped = Math.Clamp(progress, 0f, 1f);
        // Example: Width 2, fraction 0.25 and a target halfway along give progress 0.5. The half
        // width is then 1 × (0.25 + 0.75 × 0.5) = 0.625, before radiusPadding is added.
        float halfWidthAtProgress = shape.Width * 0.5f * (backWidthFraction + (1f - backWidthFraction) * progressClamped);
        halfWidthAtProgress += radiusPadding;

        return MathF.Abs(lateral) <= halfWidthAtProgress;
    }

    public static bool IsTargetInWedge(
        Vector2 attackerPos,
        Vector2 direction,
        Vector2 targetPos,
        float targetRadius,
        in MeleeWeaponShape shape)
        => IsTargetInWedge(attackerPos, direction, targetPos, targetRadius, in shape, MeleeTuning.Default);

    /// <summary>
    /// Uses the same shifted frame and padding as the trapezoid. The far limit is both the
    /// longitudinal slab and a circular arc of radius Length + radiusPadding.
    /// </summary>
    public static bool IsTargetInWedge(
        Vector2 attackerPos,
        Vector2 direction,
        Vector2 targetPos,
        float targetRadius,
        in MeleeWeaponShape shape,
        MeleeTuning tuning)
    {
        ArgumentNullException.ThrowIfNull(tuning);

        Vector2 normalizedDirection = MeleeTelegraphGeometry.NormalizeDirection(direction);
        Vector2 side = new(normalizedDirection.Y, -normalizedDirection.X);
        Vector2 origin = attackerPos + normalizedDirection * shape.Offset + side * shape.LateralOffset;
        Vector2 relativePos = targetPos - origin;

        float longitudinal = Vector2.Dot(relativePos, normalizedDirection);
        float clampedTargetRadius = MathF.Max(0f, targetRadius);
        float radiusPadding =
            clampedTargetRadius * MathF.Max(0f, shape.TargetRadiusFactor) +
            MathF.Max(0f, shape.HitPadding);

        if (longitudinal < -radiusPadding) return false;
        if (longitudinal > shape.Length + radiusPadding) return false;

        float dist = relativePos.Length();
        // Reject targets past the far end of the cone.
        if (dist > shape.Length + radiusPadding)
        {
            return false;
        }

        // Apex overlap counts as a hit.
        if (dist <= radiusPadding) return true;

        // The angle is measured from the target's centre with no allowance for its radius.
        // Example: longitudinal 1 at distance 2 gives a cosine of 0.5, which hits when
        // WedgeHalfAngleCos is 0.5 or less, a half-angle of at least 60°.
        float cosTheta = longitudinal / MathF.Max(dist, 1e-4f);
        return cosTheta >= tuning.WedgeHalfAngleCos;
    }

    /// <summary>
    /// Enemy melee capsule: its length follows <paramref name="attackRange"/>, clamped to the
    /// AI melee tuning limits, with the AI melee offset, width and padding.
    /// </summary>
    public static bool IsTargetInAiMeleeCapsule(
        Vector2 attackerPos,
        Vector2 direction,
        Vector2 targetPos,
        float attackRange,
        float targetRadius)
        => IsTargetInAiMeleeCapsule(attackerPos, direction, targetPos, attackRange, targetRadius, MeleeTuning.Default);

    /// <summary>
    /// The capsule length follows attackRange, clamped to the tuning limits. Offset, width, lateral
    /// offset, radius factor and padding all come from the tuning.
    /// </summary>
    public static bool IsTargetInAiMeleeCapsule(
        Vector2 attackerPos,
        Vector2 direction,
        Vector2 targetPos,
        float attackRange,
        float targetRadius,
        MeleeTuning tuning)
    {
        ArgumentNullException.ThrowIfNull(tuning);
        return CapsuleOverlapsCircle(
            attackerPos,
            direction,
            targetPos,
            targetRadius,
            tuning.AiMeleeOffset,
            ResolveAiMeleeLength(attackRange, tuning),
            tuning.AiMeleeWidth,
            tuning.AiMeleeLateralOffset,
            tuning.AiMeleeTargetRadiusFactor,
            tuning.AiMeleeHitPadding);
    }

    public static float ResolveAiMeleeLength(float attackRange)
        => ResolveAiMeleeLength(attackRange, MeleeTuning.Default);

    /// <summary>
    /// Math.Clamp throws if AiMeleeMinLength exceeds AiMeleeMaxLength.
    /// </summary>
    public static float ResolveAiMeleeLength(float attackRange, MeleeTuning tuning)
    {
        ArgumentNullException.ThrowIfNull(tuning);
        return Math.Clamp(attackRange, tuning.AiMeleeMinLength, tuning.AiMeleeMaxLength);
    }

    public static float ResolveAiMeleeReach(float attackRange, float targetRadius)
        => ResolveAiMeleeReach(attackRange, targetRadius, MeleeTuning.Default);

    /// <summary>
    /// Gives the straight-line reach along the capsule axis. It ignores AiMeleeLateralOffset, so it
    /// can exceed the reach straight ahead when the capsule sits off-centre.
    /// </summary>
    public static float ResolveAiMeleeReach(float attackRange, float targetRadius, MeleeTuning tuning)
    {
        ArgumentNullException.ThrowIfNull(tuning);
        return tuning.AiMeleeOffset +
               ResolveAiMeleeLength(attackRange, tuning) +
               tuning.AiMeleeWidth * 0.5f +
               MathF.Max(0f, targetRadius) * tuning.AiMeleeTargetRadiusFactor +
               tuning.AiMeleeHitPadding;
    }

    /// <summary>
    /// Largest forward (into-the-attacker-facing) distance at which the AI-melee capsule
    /// can still overlap a target circle of <paramref name="targetRadius"/>, accounting for
    /// <see cref="MeleeTuning.AiMeleeLateralOffset"/>.
    /// </summary>
    /// <remarks>
    /// This is the correct predicate to use when deciding whether an attacker may attack
    /// the target while facing it directly — it equals
    /// <c>Sqrt(r² − lateral²) + AiMeleeOffset + Length</c>. With a
    /// lateral-centered tuning (lateral=0; the default is -0.18), it collapses to
    /// <c>AiMeleeOffset + Length + AiMeleeWidth/2 + r·target-radius-factor + padding</c>,
    /// matching <see cref="ResolveAiMeleeReach"/>.
    /// </remarks>
    public static float ResolveAiMeleeForwardReach(float attackRange, float targetRadius)
        => ResolveAiMeleeForwardReach(attackRange, targetRadius, MeleeTuning.Default);

    /// <summary>
    /// The capsule axis runs parallel to the facing, |lateral| to the side. A target centred on the
    /// facing line touches it until the forward distance exceeds the axis end by sqrt(R² −
    /// lateral²). Example: offset 0.3 plus length 1.2 gives 1.5, and R = 0.4 + 0.5 + 0.1 = 1.0.
    /// With lateral 0.6, the root is 0.8, so the result is 2.3.
    /// </summary>
    public static float ResolveAiMeleeForwardReach(float attackRange, float targetRadius, MeleeTuning tuning)
    {
        ArgumentNullException.ThrowIfNull(tuning);
        float longForwardReach = tuning.AiMeleeOffset + ResolveAiMeleeLength(attackRange, tuning);
        float effectiveR =
            tuning.AiMeleeWidth * 0.5f +
            MathF.Max(0f, targetRadius) * tuning.AiMeleeTargetRadiusFactor +
            MathF.Max(0f, tuning.AiMeleeHitPadding);
        float lateral = MathF.Abs(tuning.AiMeleeLateralOffset);
        float inside = effectiveR * effectiveR - lateral * lateral;
        // If the lateral shift is at least the combined radius, no target straight ahead can
        // overlap, and 0 is returned.
        if (inside <= 0f) return 0f;
        return longForwardReach + MathF.Sqrt(inside);
    }

    /// <summary>Swept capsule in the XZ plane (+Z is direction 0). For telegraph polygon this matches at lateralOffset=0.</summary>
    public static bool CapsuleOverlapsCircle(
        Vector2 attackerPos,
        Vector2 direction,
        Vector2 targetPos,
        float targetRadius,
        float slashOffset,
        float slashLength,
        float slashWidth,
        float targetRadiusFactor,
        float hitPadding)
        => CapsuleOverlapsCircle(attackerPos, direction, targetPos, targetRadius,
            slashOffset, slashLength, slashWidth, 0f, targetRadiusFactor, hitPadding);

    /// <summary>
    /// CreateCapsule clamps offset and length to zero or more and sets the radius from the width.
    /// The capsule is then inflated by the target's scaled radius plus padding, and compared
    /// against the squared distance from the target's centre to the segment.
    /// </summary>
    public static bool CapsuleOverlapsCircle(
        Vector2 attackerPos,
        Vector2 direction,
        Vector2 targetPos,
        float targetRadius,
        float slashOffset,
        float slashLength,
        float slashWidth,
        float lateralOffset,
        float targetRadiusFactor,
        float hitPadding)
    {
        MeleeTelegraphGeometry.CapsuleFootprint footprint = MeleeTelegraphGeometry.CreateCapsule(
            attackerPos,
            direction,
            slashOffset,
            slashLength,
            slashWidth,
            lateralOffset);

        float targetPadding = MathF.Max(0f, targetRadius) * MathF.Max(0f, targetRadiusFactor) + MathF.Max(0f, hitPadding);
        float combined = footprint.Radius + targetPadding;
        return DistanceSqPointToSegment(targetPos, footprint.Start, footprint.End) <= combined * combined;
    }

    /// <summary>
    /// Projects the point onto the segment, clamps to its ends, and returns the squared distance to
    /// that nearest point. Example: start (0,0), end (2,0) and point (3,1) give t = 6/4 = 1.5,
    /// clamped to 1, so the nearest point is (2,0) and the result is 2.
    /// </summary>
    public static float DistanceSqPointToSegment(Vector2 point, Vector2 start, Vector2 end)
    {
        Vector2 segment = end - start;
        float segLenSq = segment.LengthSquared();
        // A segment no longer than 0.001 is treated as the single point start, which avoids
        // dividing by a near-zero length.
        if (segLenSq <= 1e-6f)
            return Vector2.DistanceSquared(point, start);

        float t = Vector2.Dot(point - start, segment) / segLenSq;
        t = Math.Clamp(t, 0f, 1f);
        Vector2 nearest = start + segment * t;
        return Vector2.DistanceSquared(point, nearest);
    }
}
