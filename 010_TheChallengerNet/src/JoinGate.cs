using System.Linq;
using TheChallenger.Contracts;

namespace TheChallenger.Net;

/// <summary>
/// Decides whether a <see cref="JoinRequest"/> may enter a room: refused before
/// anything is created. Pure — no socket access — so the rules are unit-testable.
/// </summary>
public static class JoinGate
{
    /// <summary>Reason the join is refused, or null when it may proceed.</summary>
    public static string? Refusal(JoinRequest request, string token)
    {
        // Compared before the name and class checks, so a peer on a different game package is
        // refused for that even when its other fields are also bad.
        if (request.SimCoreToken != token)
        {
            return "Combat SDK mismatch. Use the same game package as the host.";
        }
        // Length counts UTF-16 code units, so a name of 24 visible characters can still be refused
        // when some are surrogate pairs.
        if (string.IsNullOrWhiteSpace(request.DisplayName) || request.DisplayName.Length > 24
            || request.DisplayName.Any(char.IsControl))
        {
            return "Use a name of 1–24 visible characters.";
        }
        // A null from Canonical means the class id is unknown.
        if (PlayableClasses.Canonical(request.ClassId) is null)
        {
            return "Unknown class.";
        }
        return null;
    }
}
