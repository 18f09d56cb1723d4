namespace TheChallenger.Game.Animation;

/// <summary>Coarse pose buckets.</summary>
public enum RigPoseKind { Other, Idle, Walk, Run, Hit, BowHold }
