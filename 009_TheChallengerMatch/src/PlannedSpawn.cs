using TheChallenger.Contracts;

namespace TheChallenger.Match
{
    /// <summary>One chassis-over-ride definition for the grand spawn to roll from.</summary>
    public readonly record struct PlannedSpawn(int VariantId, string TypeKey, CreatureRank Rank);
}
