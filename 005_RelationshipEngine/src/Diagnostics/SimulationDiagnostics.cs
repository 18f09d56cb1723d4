/*
 * Declares the enums used by diagnostics: balance-assessment profiles, statuses and finding
 * severities, and the kinds of entry a simulation trace records.
 */
namespace RelationshipEngine.Diagnostics
{
    public enum BalanceAssessmentProfile
    {
        Combat = 0,
        Support = 1,
        Crowd = 2,
        TrustBreak = 3
    }

    public enum BalanceAssessmentStatus
    {
        Stable = 0,
        Review = 1,
        Alert = 2
    }

    public enum BalanceFindingSeverity
    {
        /// <summary>
        /// Values rise with severity, from 0 to 2, so comparing them as integers orders them.
        /// </summary>
        Advisory = 0,
        Warning = 1,
        Critical = 2
    }

    public enum SimulationTraceKind
    {
        RunStarted = 0,
        AuthoredEvent = 1,
        TickAdvanced = 2,
        SignalProcessed = 3,
        RelationshipChange = 4,
        StateTransition = 5,
        EmotionChanged = 6,
        ThreatChanged = 7,
        FreezeChanged = 8,
        RunCompleted = 9
    }
}
