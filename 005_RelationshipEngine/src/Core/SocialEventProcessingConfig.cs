/*
 * Holds tunable weights, with defaults, for personality, witness and visibility scaling of social
 * events.
 */
using RelationshipEngine.Social;

namespace RelationshipEngine.Core
{
    public sealed class SocialEventProcessingConfig
    {
        /// <summary>
        /// MemberwiseClone makes a shallow copy, but every property here is a float, so the clone
        /// can be changed without affecting the original.
        /// </summary>
        public SocialEventProcessingConfig Clone() => (SocialEventProcessingConfig)MemberwiseClone();

        public float PositivePersonalityBase { get; set; } = 0.85f;
        public float PositiveAgreeablenessWeight { get; set; } = 0.2f;
        public float PositiveOpennessWeight { get; set; } = 0.15f;

        public float HostilePersonalityBase { get; set; } = 0.85f;
        public float HostileNeuroticismWeight { get; set; } = 0.2f;
        public float HostileInverseAgreeablenessWeight { get; set; } = 0.1f;

        public float FearPersonalityBase { get; set; } = 0.9f;
        public float FearNeuroticismWeight { get; set; } = 0.2f;

        /// <summary>
        /// By default these two set the personality multiplier range to 0.75 through 1.35.
        /// </summary>
        public float MinimumPersonalityMultiplier { get; set; } = 0.75f;
        public float MaximumPersonalityMultiplier { get; set; } = 1.35f;

        public float AllyWitnessBias { get; set; } = 0.25f;
        public float FriendlyWitnessBias { get; set; } = 0.15f;
        /// <summary>
        /// HostileWitnessBias is the only negative default: -0.3, against 0.25 for the ally bias
        /// and 0.15 for the friendly bias.
        /// </summary>
        public float HostileWitnessBias { get; set; } = -0.3f;

        public float WitnessPersonalityBase { get; set; } = 0.9f;
        public float WitnessOpennessWeight { get; set; } = 0.1f;
        public float WitnessAgreeablenessWeight { get; set; } = 0.1f;

        public float MinimumVisibilityBase { get; set; } = 0.01f;
        public float MinimumVisibilityExponent { get; set; } = 0.05f;

        public float MaximumStackedMagnitude { get; set; } = 1.5f;
    }
}
