/*
 * Hashes the scene's sprite, object and room JSON files into one lowercase hex SHA-256 string, so
 * edits to their contents yield a new value. The config overload builds the three paths in the
 * data folder and passes them to the path overload.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TalvoVia;

/// <summary>
/// A stable identity for the applied scene definition.
/// It changes when the scene JSON files change.
/// </summary>
public static class SceneContentRevision
{
    public static string Compute(SceneConfig? config = null)
    {
        config ??= SceneConfig.Default;
        var dataDirectory = Path.Combine(AppContext.BaseDirectory, Assets.Root, Assets.DataFolderName);
        return Compute(
            Path.Combine(dataDirectory, config.SpritesFile),
            Path.Combine(dataDirectory, config.ObjectsFile),
            Path.Combine(dataDirectory, config.RoomsFile));
    }

    public static string Compute(params string[] paths)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Sorting case-insensitively makes the result independent of argument order.
        foreach (var path in paths.OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            hash.AppendData(Encoding.UTF8.GetBytes(Path.GetFileName(path).ToLowerInvariant()));
            // A missing file contributes only its lowercased name and raises no error.
            if (File.Exists(path))
            {
                hash.AppendData(File.ReadAllBytes(path));
            }
        }

        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }
}
