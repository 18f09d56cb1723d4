using System;
using System.Collections.Generic;

namespace TheChallenger.Game.Animation;

/// <summary>
/// What must be true of a clip for it to hold a weapon convincingly, measured off the pose itself rather than
/// asserted about the data that produced it: hands that stay near the body, elbows that are not folded in,
/// strikes that reach forward, and bows that are held out.
/// </summary>
public static class RigPoseInvariants
{
    /// <summary>
    /// A joint by its rig name, compared without regard to case.
    /// </summary>
    public static bool TryJoint(IReadOnlyList<RigPoseBone> pose, string name, out Joint joint)
    {
        foreach (var bone in pose)
        {
            if (string.Equals(bone.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                // The first bone whose name matches wins if names repeat.
                joint = new Joint(bone.WorldX, bone.WorldY);
                return true;
            }
        }
        joint = default;
        return false;
    }

    public static float Distance(Joint a, Joint b) => MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>Screen heading from one joint to another, degrees, atan2 convention.</summary>
    public static float DirectionDegrees(Joint from, Joint to) => MathF.Atan2(to.Y - from.Y, to.X - from.X) * 180f / MathF.PI;

    /// <summary>
    /// Shoulder to hand along the arm's segments, measured off the rest pose.
    /// </summary>
    public static float Reach(IReadOnlyList<RigPoseBone> rest, char side = 'r')
    {
        return Segment(rest, side, "shoulder", "arm") + Segment(rest, side, "arm", "frontarm")
             + Segment(rest, side, "frontarm", "hand");
    }

    /// <summary>
    /// Half the gap between the shoulders, read as the left shoulder's distance from the body's centre line
    /// in the rest pose. Zero when the rest pose has no left shoulder.
    /// </summary>
    public static float ShoulderHalfWidth(IReadOnlyList<RigPoseBone> rest)
    {
        if (!TryJoint(rest, "l_shoulder", out var shoulder)) return 0f;
        // Rest x is taken as along the body's forward axis and y as across it. Only the sideways
        // component counts as half-width.
        return MathF.Abs(shoulder.Y);
    }

    /// <summary>
    /// Which way a held weapon points: the heading from hand to grip. Zero when the pose has no such joints.
    /// </summary>
    public static float BladeDegrees(IReadOnlyList<RigPoseBone> pose, char side = 'r')
    {
        if (!TryJoint(pose, side + "_hand", out var hand) || !TryJoint(pose, side + "_grip", out var grip)) return 0f;
        return DirectionDegrees(hand, grip);
    }

    /// <summary>
    /// The hand that is striking: of the two, the one furthest forward, the right on a tie or when the left
    /// is missing. False when the pose has neither hand.
    /// </summary>
    public static bool TryStrikingHand(IReadOnlyList<RigPoseBone> pose, out char side, out Joint hand)
    {
        bool haveLeft = TryJoint(pose, "l_hand", out var left);
        bool haveRight = TryJoint(pose, "r_hand", out var right);
        // With neither hand present the out values are defaults and the return is false. Callers
        // must check the result before using them.
        if (!haveLeft || (haveRight && right.X >= left.X)) { hand = right; side = 'r'; }
        else { hand = left; side = 'l'; }
        return haveLeft || haveRight;
    }

    /// <summary>
    /// How much the arm bends at the elbow: the turn between the upper arm and the forearm. Zero if any
    /// joint is missing.
    /// </summary>
    public static float ElbowBendDegrees(IReadOnlyList<RigPoseBone> pose, char side)
    {
        if (!TryJoint(pose, side + "_shoulder", out var shoulder)
            || !TryJoint(pose, side + "_arm", out var arm)
            || !TryJoint(pose, side + "_frontarm", out var front)) return 0f;

        // This is the direction from elbow to forearm joint, compared with shoulder to elbow
        // below.
        float outgoing = DirectionDegrees(arm, front);
        float incoming = DirectionDegrees(shoulder, arm);

        // The exterior angle at the elbow: straight limbs read 0, a right angle reads 90.
        // The wrap keeps "straight" at 0 even across the seam.
        return MathF.Abs(FacingSmoother.Wrap(outgoing - incoming));
    }

    /// <summary>
    /// Returns a description of the first broken rule, or null when the pose passes. Pose and rest
    /// must share a frame: x forward, y across.
    /// </summary>
    public static string? Check(RigPoseKind kind, string family, IReadOnlyList<RigPoseBone> pose, IReadOnlyList<RigPoseBone> rest)
    {
        float reach = Reach(rest, 'r');
        // Written as !(reach > 0) so a NaN reach also skips the check. A rest pose lacking
        // right-arm joints yields 0 and checks nothing.
        if (!(reach > 0f)) return null;

        switch (kind)
        {
            case RigPoseKind.Idle:
            case RigPoseKind.Walk:
            case RigPoseKind.Run:
                // Both bounds are derived from the rest pose so no constant restates the art.
                float shoulderHalf = ShoulderHalfWidth(rest);
                // Missing hands are skipped rather than reported.
                foreach (char side in "lr")
                {
                    if (!TryJoint(pose, side + "_hand", out var hand)) continue;
                    // The box is relative to arm length. For reach 1 and half-width 0.3, x must
                    // lie in -0.25..1.1 and |y| ≤ 0.9.
                    if (hand.X < -0.25f * reach || hand.X > 1.1f * reach || MathF.Abs(hand.Y) > shoulderHalf + 0.6f * reach)
                        return $"{side} hand strays from the body";
                }
                // Bow idles may hold the arm straight, so only the stray-hand test applies to
                // them.
                if (family != "bow")
                {
                    foreach (char side in "lr")
                    {
                        float bend = ElbowBendDegrees(pose, side);
                        // Under 45° of bend counts as open. A missing joint reads 0, so a pose
                        // without elbows always fails here.
                        if (bend < 45f)
                            return $"{side} elbow is open";
                    }
                }
                return null;

            case RigPoseKind.Hit:
            {
                if (family == "bow")
                {
                    // The bow is held in the left hand. A missing hand or grip reads 0° and
                    // passes.
                    bool pointsAway = MathF.Abs(BladeDegrees(pose, 'l')) > 30f;
                    return pointsAway ? "the bow does not point forward" : null;
                }
                // The striking hand must sit at least 0.45 of the rest reach forward.
                if (!TryStrikingHand(pose, out char side, out var impact) || impact.X < 0.45f * reach)
                    return "the strike does not reach forward";
                // Bows are handled above. Claws and the unarmed mount stop after the reach test.
                if (!WeaponFamily.IsWielded(family)) return null;

                // The blade is checked on the right hand even when the left hand was found
                // striking.
                if (MathF.Abs(BladeDegrees(pose, 'r')) > 70f)
                    return "the weapon does not point forward";

                return null;
            }

            case RigPoseKind.BowHold:
                // The arm that holds the bow must be extended to at least 0.85 of its rest length.
                if (!TryJoint(pose, "l_shoulder", out var bowShoulder)
                    || !TryJoint(pose, "l_frontarm", out var bowHand)) return null;
                // The rest length stops at the forearm joint to match the bowHand joint, not at
                // the hand.
                float bowReach = Segment(rest, 'l', "shoulder", "arm") + Segment(rest, 'l', "arm", "frontarm");
                // For rest segments of 0.5 and 0.4 the shoulder-to-forearm span must be at least
                // 0.765.
                if (Distance(bowShoulder, bowHand) < 0.85f * bowReach)
                    return "the bow arm is not extended";
                // The bow arm must reach forward of its shoulder.
                return bowHand.X <= bowShoulder.X ? "the bow arm does not reach forward" : null;

            default:
                return null;
        }
    }

    private static float Segment(IReadOnlyList<RigPoseBone> pose, char side, string from, string to)
    {
        // A missing joint makes the segment 0, which shortens any sum built from it rather than
        // failing.
        return TryJoint(pose, $"{side}_{from}", out var a) && TryJoint(pose, $"{side}_{to}", out var b)
            ? Distance(a, b) : 0f;
    }

    public readonly record struct Joint(float X, float Y);
}
