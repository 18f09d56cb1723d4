/*
 * Holds the settings for how relationship strength fades over time, and turns them into a decay
 * amount for one tick. DecayConfig carries the curve, the base amount, the interval, and the ally
 * and combat settings. DecayCalculator reads one config and returns the amount to subtract, given
 * the current strength and the time since decay began. A curve of None returns zero before any
 * other setting is read. The ally multiplier is applied last, on top of whichever curve ran.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace RelationshipEngine.Social;

public class DecayConfig
{
    public DecayCurve Curve { get; set; } = DecayCurve.Linear;
    /// <summary>
    /// Clone copies this map and the immunity map below into new dictionaries, so editing a clone's
    /// entries leaves the source unchanged.
    /// </summary>
    [Obsolete("Per-emotion decay tuning is not implemented in this release. Use state-level decay controls instead."), EditorBrowsable(EditorBrowsableState.Never)] public Dictionary<EmotionalAffinity, float> EmotionDecayRates { get; set; } = new();
    [Obsolete("Per-emotion decay immunity is not implemented in this release. Use state-level decay controls instead."), EditorBrowsable(EditorBrowsableState.Never)] public Dictionary<EmotionalAffinity, TimeSpan> EmotionImmunityDurations { get; set; } = new();
    public bool BondStrengtheningEnabled { get; set; } = true;
    public float BondStrengtheningMultiplier { get; set; } = 0.6f;
    public TimeSpan BondStrengtheningThreshold { get; set; } = TimeSpan.FromMinutes(10);
    public TimeSpan SocialActivityWindow { get; set; } = TimeSpan.FromMinutes(2);
    public float ResidualActivityThreshold { get; set; } = 0.02f;

    /// <summary>
    /// Each preset getter builds a fresh instance, so changing a returned preset never alters later
    /// calls. Fast ticks every 30 seconds with 0.2 per tick. Slow ticks every 10 minutes with 0.05
    /// per tick and uses the logarithmic curve.
    /// </summary>
    public static DecayConfig Default => new();
    public static DecayConfig Fast => new()
    { DecayInterval = TimeSpan.FromSeconds(30), DecayAmount = 0.2f, CombatImmunityDuration = TimeSpan.FromSeconds(10) };
    public static DecayConfig Slow => new()
    { DecayInterval = TimeSpan.FromMinutes(10), DecayAmount = 0.05f, CombatImmunityDuration = TimeSpan.FromMinutes(2), Curve = DecayCurve.Logarithmic };
    public TimeSpan DecayInterval { get; set; } = TimeSpan.FromMinutes(2);
    public float DecayAmount { get; set; } = 0.1f;
    public float MinimumStateStrength { get; set; } = 0.2f;
    public Core.SocialMetricVector MetricDecayWeights { get; set; } = new(0.18f, 0.25f, 0.9f, 0.45f, 0.75f, 0.65f, 0.55f);
    public float ExponentialFactor { get; set; } = 0.9f;
    public TimeSpan CombatImmunityDuration { get; set; } = TimeSpan.FromSeconds(30);
    public bool AlliesDecaySlower { get; set; } = true;
    public float AllyDecayMultiplier { get; set; } = 0.5f;
    public bool BetrayalFreezesRelationship { get; set; } = true;
    public bool RageCanDecay { get; set; } = false;

    public DecayConfig Clone() => new()
    {
        DecayInterval = DecayInterval, Curve = Curve, DecayAmount = DecayAmount, MinimumStateStrength = MinimumStateStrength,
        MetricDecayWeights = MetricDecayWeights, ExponentialFactor = ExponentialFactor, CombatImmunityDuration = CombatImmunityDuration,
        AlliesDecaySlower = AlliesDecaySlower, AllyDecayMultiplier = AllyDecayMultiplier,
        BetrayalFreezesRelationship = BetrayalFreezesRelationship, RageCanDecay = RageCanDecay,
        EmotionDecayRates = new Dictionary<EmotionalAffinity, float>(EmotionDecayRates),
        EmotionImmunityDurations = new Dictionary<EmotionalAffinity, TimeSpan>(EmotionImmunityDurations),
        BondStrengtheningEnabled = BondStrengtheningEnabled,
        BondStrengtheningMultiplier = BondStrengtheningMultiplier,
        BondStrengtheningThreshold = BondStrengtheningThreshold,
        SocialActivityWindow = SocialActivityWindow,
        ResidualActivityThreshold = ResidualActivityThreshold
    };
}

#pragma warning disable CS0618
public static class DecayCalculator
{
    /// <summary>
    /// Never reads the clock itself; the caller supplies the elapsed time. The linear curve returns
    /// DecayAmount unchanged, and unknown curve values fall back to it too.
    /// </summary>
    public static float CalculateDecayAmount(DecayConfig config, float currentStrength, TimeSpan elapsedSinceDecayStart, bool isAlly = false)
    {
        if (config.Curve == DecayCurve.None) {
            return 0f;
        }

        // Example of the exponential curve: strength 0.8 with factor 0.9 gives 0.8 × 0.1 = 0.08.
        // Stronger bonds therefore lose more per tick, and the loss shrinks as strength falls.
        float baseDecay = config.Curve switch
        {
            DecayCurve.Linear => config.DecayAmount,
            // Exponential decay scales with the current strength so the bond fades gradually instead of in discrete states.
            DecayCurve.Exponential => currentStrength * (1f - config.ExponentialFactor),
            DecayCurve.Logarithmic => CalculateLogarithmicDecay(config, currentStrength, elapsedSinceDecayStart),
            _ => config.DecayAmount
        };

        // Slowing needs both the ally flag and AlliesDecaySlower. With the default 0.5 multiplier,
        // a linear decay of 0.1 becomes 0.05.
        return isAlly && config.AlliesDecaySlower
            ? baseDecay * config.AllyDecayMultiplier
            : baseDecay;
    }

    private static float CalculateLogarithmicDecay(DecayConfig config, float currentStrength, TimeSpan elapsed)
    {
        // A zero or negative interval cannot serve as the divisor below, so the flat DecayAmount
        // is returned instead.
        if (config.DecayInterval.TotalSeconds <= 0) {
            return config.DecayAmount;
        }

        // Smoothly tapers decay as more decay intervals elapse.
        double intervalsElapsed = elapsed.TotalSeconds / config.DecayInterval.TotalSeconds;
        // Example: a 2-minute interval and 4 minutes elapsed give 2 intervals, ln 3 ≈ 1.099 and a
        // curve of about 0.477, so 0.1 becomes about 0.048. At zero elapsed the curve is 1 and the
        // full amount applies.
        double curve = 1.0 / (1.0 + Math.Log(1.0 + intervalsElapsed));
        return config.DecayAmount * (float)curve;
    }

    /// <summary>
    /// The comparison is strict, so at exactly CombatImmunityDuration after combat, immunity has
    /// ended. A combat time later than now gives a negative gap and counts as immune.
    /// </summary>
    public static bool IsCombatImmune(DecayConfig config, DateTime lastCombatTime, DateTime now) => now - lastCombatTime < config.CombatImmunityDuration;
}
#pragma warning restore CS0618
