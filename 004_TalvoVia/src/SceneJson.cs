using System;
using System.Collections.Generic;

namespace TalvoVia;

/// <summary>Shared reading helpers for the JSON scene definitions.</summary>
internal static class SceneJson
{
    /// <summary>The engine's 1x1 transparent fallback image, used for undefined sprites.</summary>
    public const string MissingImageName = "__missing__.png";

    /// <summary>
    /// Reads one definition list, treating an unreadable or malformed file as
    /// empty: a broken scene description must degrade, never crash the game.
    /// </summary>
    public static List<TItem> LoadList<TDoc, TItem>(string fileName, Func<TDoc, List<TItem>> select) where TDoc : class
    {
        try
        {
            var document = Assets.LoadJson<TDoc>(fileName);
            // A document whose list is null yields an empty list instead of null.
            return select(document) ?? new List<TItem>();
        }
        catch (Exception error)
        {
            Log.Warn($"Scene data '{fileName}' unusable ({error.Message}); treating as empty.");
            return new List<TItem>();
        }
    }

    /// <summary>Reads a whole document, treating a missing or malformed file as an empty document.</summary>
    public static TDoc LoadOrNew<TDoc>(string fileName) where TDoc : class, new()
    {
        try
        {
            // A document that deserializes to null becomes a fresh empty instance.
            return Assets.LoadJson<TDoc>(fileName) ?? new TDoc();
        }
        catch (Exception error)
        {
            Log.Warn($"Scene data '{fileName}' unusable ({error.Message}); using an empty scene.");
            return new TDoc();
        }
    }

    /// <summary>Parses an origin/alignment name, defaulting to center.</summary>
    public static Alignment ParseAlignment(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Alignment.CENTER;
        }

        // Trimmed, upper-cased, and with dashes and spaces turned into underscores, "top-left" and
        // "Top Left" both become "TOP_LEFT" before parsing. Unparsable names fall back to center.
        return Enum.TryParse<Alignment>(value.Trim().ToUpperInvariant().Replace('-', '_').Replace(' ', '_'), out var alignment)
            ? alignment
            : Alignment.CENTER;
    }
}
