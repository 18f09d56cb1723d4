using TheChallenger.Game.Animation;

namespace TheChallenger.Game;

/// <summary>
/// Result of a lightweight rig preset selection from an .xbone project.
/// </summary>
/// <param name="Rig">Byte-backed CrossBone rig adapter.</param>
/// <param name="Kit">Vertex-bucketed modular piece set built per the loadout.</param>
public readonly record struct RigKitSelection(CrossBoneRigAdapter Rig, ModularRigKit Kit);
