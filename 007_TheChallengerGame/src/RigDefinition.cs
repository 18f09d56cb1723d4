namespace TheChallenger.Game;

/// <summary>
/// Metadata for one CrossBone rig preset exposed to the gameplay loader.
/// </summary>
/// <param name="Name">Display name shown in the rig grid.</param>
/// <param name="ProjectFile">Relative path to the CrossBone project file.</param>
/// <param name="ContractFile">Relative path to the JSON contract file.</param>
/// <param name="ContractId">Id embedded in the contract file.</param>
public sealed record RigDefinition(string Name, string ProjectFile, string ContractFile, string ContractId);
