/*
 * Holds one value per social metric axis and offers component-wise arithmetic plus threshold tests
 * that classify a vector as near zero, helpful or hostile. Every operation returns a new vector,
 * so calls such as a.Subtract(b).Abs().MaxMagnitude() chain without changing their inputs.
 */
using System;

namespace RelationshipEngine.Core;

/// <summary>
/// Immutable vector over the canonical social metric axes.
/// </summary>
public readonly record struct SocialMetricVector(
    float Bond,
    float Trust,
    float Fear,
    float Respect,
    float Gratitude,
    float Anger,
    float Suspicion)
{
    public static SocialMetricVector Zero => default;

    /// <summary>
    /// Keys outside the seven listed cases read as 0 rather than throwing.
    /// </summary>
    public float this[SocialMetricKey key] => key switch
    {
        SocialMetricKey.Bond => Bond,
        SocialMetricKey.Trust => Trust,
        SocialMetricKey.Fear => Fear,
        SocialMetricKey.Respect => Respect,
        SocialMetricKey.Gratitude => Gratitude,
        SocialMetricKey.Anger => Anger,
        SocialMetricKey.Suspicion => Suspicion,
        _ => 0f
    };

    public SocialMetricVector Scale(float factor)
    {
        // A NaN or infinite factor is replaced by 0, so Scale(float.NaN) on a finite vector yields
        // all zeros instead of spreading NaN.
        float f = float.IsFinite(factor) ? factor : 0f;
        return new SocialMetricVector(
            Bond * f,
            Trust * f,
            Fear * f,
            Respect * f,
            Gratitude * f,
            Anger * f,
            Suspicion * f);
    }

    public SocialMetricVector Add(SocialMetricVector other) => new(
        Bond + other.Bond,
        Trust + other.Trust,
        Fear + other.Fear,
        Respect + other.Respect,
        Gratitude + other.Gratitude,
        Anger + other.Anger,
        Suspicion + other.Suspicion);

    public SocialMetricVector Subtract(SocialMetricVector other) => new(
        Bond - other.Bond,
        Trust - other.Trust,
        Fear - other.Fear,
        Respect - other.Respect,
        Gratitude - other.Gratitude,
        Anger - other.Anger,
        Suspicion - other.Suspicion);

    public SocialMetricVector Abs() => new(
        Math.Abs(Bond),
        Math.Abs(Trust),
        Math.Abs(Fear),
        Math.Abs(Respect),
        Math.Abs(Gratitude),
        Math.Abs(Anger),
        Math.Abs(Suspicion));

    /// <summary>
    /// Each axis must be strictly below epsilon in absolute value, and a NaN axis fails the test.
    /// </summary>
    public bool IsZero(float epsilon = 0.0001f) =>
        Math.Abs(Bond) < epsilon &&
        Math.Abs(Trust) < epsilon &&
        Math.Abs(Fear) < epsilon &&
        Math.Abs(Respect) < epsilon &&
        Math.Abs(Gratitude) < epsilon &&
        Math.Abs(Anger) < epsilon &&
        Math.Abs(Suspicion) < epsilon;

    /// <summary>
    /// For example, Bond 0.5, Trust 0.2 and Anger 0.4 give a benevolent sum of 0.7 against a
    /// malevolent sum of 0.4, so the result is true.
    /// </summary>
    public bool IsHelpful(float epsilon = 0.0001f)
    {
        float benevolent = Bond + Trust + Respect + Gratitude;
        float malevolent = Anger + Suspicion + Fear;
        return benevolent > epsilon && malevolent < benevolent;
    }

    /// <summary>
    /// Only Bond and Trust count when negative. The same example is also hostile because Anger 0.4
    /// exceeds epsilon, so both tests can hold at once.
    /// </summary>
    public bool IsHostile(float epsilon = 0.0001f) =>
        Anger + Suspicion + Fear > epsilon ||
        Bond < -epsilon ||
        Trust < -epsilon;

    /// <summary>
    /// For that example this returns 0.5.
    /// </summary>
    public float MaxMagnitude() => Math.Max(
        Math.Max(Math.Abs(Bond), Math.Abs(Trust)),
        Math.Max(
            Math.Max(Math.Abs(Fear), Math.Abs(Respect)),
            Math.Max(
                Math.Max(Math.Abs(Gratitude), Math.Abs(Anger)),
                Math.Abs(Suspicion))));
}
