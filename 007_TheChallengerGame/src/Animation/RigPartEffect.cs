namespace TheChallenger.Game.Animation;

/// <summary>Rig part layers.</summary>
public enum RigPartEffect { None, Torso, Head, Arm, Hand }
