namespace TheChallenger.Game.Animation;

/// <summary>What to pose: a clip by name, pinned to the swing timeline when a swing sample is given.</summary>
public readonly record struct RigPlaybackRequest(string ClipName, SwingSample? Swing);
