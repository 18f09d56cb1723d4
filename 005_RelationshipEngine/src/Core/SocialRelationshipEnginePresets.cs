/*
 * Supplies four ready-made SocialRelationshipEngineOptions profiles that differ in threat weights,
 * decay rules, memory, tick pacing and signal-history limits. Each method builds a fresh options
 * graph on every call, so a caller may edit the returned object without changing later results.
 * CreateServerWave relies on this: it starts from the action-combat profile and overrides only
 * throughput and retention settings.
 */
using System;

namespace RelationshipEngine.Core
{
    public static class SocialRelationshipEnginePresets
    {
        /// <summary>
        /// Fast combat profile with memory off. The five threat weights add to 0.97, and kills are
        /// the lowest of them at 0.07. At 30 ticks per second with up to 256 signals each, one
        /// second can take up to 7,680 signals, and the 500 ms decay check falls every 15 ticks.
        /// </summary>
        public static SocialRelationshipEngineOptions CreateActionCombat()
        {
            return new SocialRelationshipEngineOptions
            {
                SocialThreatConfig = new Social.SocialThreatConfig
                {
                    AngerWeight = 0.46f,
                    SuspicionWeight = 0.22f,
                    FearWeight = 0.10f,
                    RespectWeight = 0.12f,
                    KillCountWeight = 0.07f,
                    KillContributionCap = 0.35f
                },
                DecayConfig = new Social.DecayConfig
                {
                    DecayInterval = TimeSpan.FromSeconds(30),
                    Curve = Social.DecayCurve.Linear,
                    DecayAmount = 0.12f,
                    CombatImmunityDuration = TimeSpan.FromSeconds(15),
                    AlliesDecaySlower = true,
                    AllyDecayMultiplier = 0.65f,
                    BetrayalFreezesRelationship = true,
                    RageCanDecay = false,
                    BondStrengtheningEnabled = false
                },
                MemoryConfig = Social.MemoryConfig.Disabled,
                TickConfig = new TickConfig
                {
                    TickRate = 30f,
                    MaxSignalsPerTick = 256,
                    DecayCheckInterval = TimeSpan.FromMilliseconds(500)
                },
                TrackSignalHistory = true,
                MaxSignalHistory = 128
            };
        }

        public static SocialRelationshipEngineOptions CreateServerWave()
        {
            // Starting from a new action-combat graph keeps its threat and decay settings. Because
            // that call returns a new instance, the edits below do not leak into other
            // CreateActionCombat results.
            var options = CreateActionCombat();
            // At 10 ticks per second with 2,048 signals each, up to 20,480 signals a second fit.
            options.TickConfig.TickRate = 10f;
            options.TickConfig.MaxSignalsPerTick = 2048;
            options.MemoryConfig = Social.MemoryConfig.Disabled;
            // History is disabled with a size of 0, and both observation capacities below are
            // zeroed too, so every retention setting in this profile is zero.
            options.TrackSignalHistory = false;
            options.MaxSignalHistory = 0;
            options.ObservationConfig.StateHistoryCapacity = 0;
            options.ObservationConfig.RecentChangeCapacity = 0;
            return options;
        }

        /// <summary>
        /// Slow story profile where respect is weighted as high as suspicion (0.20) and the threat
        /// weights add to 0.87. Decay uses a ten-minute interval on a logarithmic curve, and memory
        /// is on with 256 entries. At 5 ticks per second with 64 signals each, up to 320 signals a
        /// second fit, with a decay check every 50 ticks.
        /// </summary>
        public static SocialRelationshipEngineOptions CreateNarrativeDrama()
        {
            return new SocialRelationshipEngineOptions
            {
                SocialThreatConfig = new Social.SocialThreatConfig
                {
                    AngerWeight = 0.35f,
                    SuspicionWeight = 0.20f,
                    FearWeight = 0.09f,
                    RespectWeight = 0.20f,
                    KillCountWeight = 0.03f,
                    KillContributionCap = 0.15f
                },
                DecayConfig = new Social.DecayConfig
                {
                    DecayInterval = TimeSpan.FromMinutes(10),
                    Curve = Social.DecayCurve.Logarithmic,
                    DecayAmount = 0.05f,
                    ExponentialFactor = 0.92f,
                    CombatImmunityDuration = TimeSpan.FromMinutes(2),
                    AlliesDecaySlower = true,
                    AllyDecayMultiplier = 0.45f,
                    BetrayalFreezesRelationship = true,
                    RageCanDecay = false,
                    BondStrengtheningEnabled = true,
                    BondStrengtheningMultiplier = 0.45f,
                    BondStrengtheningThreshold = TimeSpan.FromMinutes(5)
                },
                MemoryConfig = new Social.MemoryConfig
                {
                    Enabled = true,
                    MaxEntries = 256,
                    ShortTermWindow = TimeSpan.FromMinutes(15),
                    RecentInteractionBonus = 0.12f,
                    LongTermBondMultiplier = 1.35f,
                    LongTermThreshold = TimeSpan.FromMinutes(10)
                },
                TickConfig = new TickConfig
                {
                    TickRate = 5f,
                    MaxSignalsPerTick = 64,
                    DecayCheckInterval = TimeSpan.FromSeconds(10)
                },
                TrackSignalHistory = true,
                MaxSignalHistory = 256
            };
        }

        /// <summary>
        /// Crowd profile where suspicion carries the largest threat weight (0.34) and the weights
        /// add to 0.92. Allies get a multiplier of 1.0, betrayal does not freeze, and history is
        /// off. At 20 ticks per second with 512 signals each, up to 10,240 signals a second fit,
        /// and the 2-second decay check comes every 40 ticks.
        /// </summary>
        public static SocialRelationshipEngineOptions CreateCrowdSimulation()
        {
            return new SocialRelationshipEngineOptions
            {
                SocialThreatConfig = new Social.SocialThreatConfig
                {
                    AngerWeight = 0.28f,
                    SuspicionWeight = 0.34f,
                    FearWeight = 0.18f,
                    RespectWeight = 0.10f,
                    KillCountWeight = 0.02f,
                    KillContributionCap = 0.10f
                },
                DecayConfig = new Social.DecayConfig
                {
                    DecayInterval = TimeSpan.FromSeconds(90),
                    Curve = Social.DecayCurve.Linear,
                    DecayAmount = 0.08f,
                    CombatImmunityDuration = TimeSpan.FromSeconds(5),
                    AlliesDecaySlower = false,
                    AllyDecayMultiplier = 1.0f,
                    BetrayalFreezesRelationship = false,
                    RageCanDecay = false,
                    BondStrengtheningEnabled = false
                },
                MemoryConfig = Social.MemoryConfig.Disabled,
                TickConfig = new TickConfig
                {
                    TickRate = 20f,
                    MaxSignalsPerTick = 512,
                    DecayCheckInterval = TimeSpan.FromSeconds(2)
                },
                TrackSignalHistory = false,
                MaxSignalHistory = 0
            };
        }
    }
}
