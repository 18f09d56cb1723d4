/*
 * Lists targeting stances; Auto is 0, so an unset field of this type reads as Auto.
 */
using RelationshipEngine.Core;

namespace RelationshipEngine.GameFramework.Combat
{
    public enum TargetingStance
    {
        Auto = 0,
        Balanced = 1,
        Nearest = 2,
        FocusWeakest = 3,
        FocusHighestThreat = 4,
        StrikeBackline = 5,
        ProtectAlly = 6
    }
}
