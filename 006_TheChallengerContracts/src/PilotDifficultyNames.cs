/*
 * Holds the three accepted difficulty names as lowercase constants and checks input against them.
 */
namespace TheChallenger.Contracts;

public static class PilotDifficultyNames
{
    public const string Easy = "easy";

    public const string Normal = "normal";

    public const string Hard = "hard";

    /// <summary>
    /// Matching ignores case, so "HARD" passes; a null name equals none of the constants and yields
    /// false.
    /// </summary>
    public static bool IsKnown(string name) =>
        string.Equals(name, Easy, StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, Normal, StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, Hard, StringComparison.OrdinalIgnoreCase);
}
