/*
 * Lists the playable class ids and maps any casing of one back to its canonical spelling.
 */
namespace TheChallenger.Contracts;

/// <summary>
/// Player classes that can be played.
/// </summary>
public static class PlayableClasses
{
    public const string Warrior = "Warrior";

    public const string Assassin = "Assassin";

    public static IReadOnlyList<string> All { get; } =
    [
        Warrior,
        Assassin,
    ];

    /// <summary>
    /// Returns the stored spelling, so "warrior" gives "Warrior"; an unknown or null id gives null.
    /// </summary>
    public static string? Canonical(string classId)
    {
        foreach (string playable in All)
        {
            if (string.Equals(playable, classId, StringComparison.OrdinalIgnoreCase))
                return playable;
        }

        return null;
    }
}
