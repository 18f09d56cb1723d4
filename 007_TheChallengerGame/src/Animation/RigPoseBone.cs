namespace TheChallenger.Game.Animation;

/// <summary>One posed bone in rig space (metres, x forward, y across to the rig's left) with its world rotation.</summary>
public readonly record struct RigPoseBone(
    string Name, float WorldX, float WorldY, float QuatX, float QuatY, float QuatZ, float QuatW);
