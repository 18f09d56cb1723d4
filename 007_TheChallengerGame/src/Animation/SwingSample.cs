namespace TheChallenger.Game.Animation;

/// <summary>One moment of an attack swing: which swing (counted per unit), its stage and the progress through that stage (0..1).</summary>
public readonly record struct SwingSample(long Swing, SwingStage Stage, float Progress);
