using TheChallenger.Contracts;

namespace TheChallenger.Match
{
    /// <summary>One contender's place on the board: who, and how they stand.</summary>
    public sealed record ArenaSeat(int Id, string DisplayName, string ClassId, bool IsPilot);
}
