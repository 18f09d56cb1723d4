namespace TheChallenger.Game.Animation;

/// <summary>How an attack clip divides into windup, strike and recovery (fractions of the clip, summing to 1).</summary>
public readonly record struct RigAttackSplit(float WindupFraction, float StrikeFraction, float RecoveryFraction);
