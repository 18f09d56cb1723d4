namespace TheChallenger.Game.Animation;

/// <summary>A posed rig: bones in skeleton order, the art bound to them for the active stance, and that stance.</summary>
public sealed record RigPoseFrame(RigPoseBone[] Bones, IReadOnlyList<RigAssetSlot> Slots, string Stance);
