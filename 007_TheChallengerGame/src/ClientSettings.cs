using System.Text.Json;

namespace TheChallenger.Game;

/// <summary>
/// The player's display and sound choices, kept in a small JSON file between launches.
/// A window size of 0 × 0 means automatic.
/// </summary>
public sealed record ClientSettings
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public int WindowWidth { get; init; }
    public int WindowHeight { get; init; }
    public bool Fullscreen { get; init; }
    public bool SoundEnabled { get; init; } = true;

    /// <summary>The settings file in the user's configuration folder.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "TheChallenger", "settings.json");

    /// <summary>The stored settings; a missing or unreadable file gives the defaults.</summary>
    public static ClientSettings Load(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(path), Json) ?? new() : new();
        }
        catch (Exception failure) when (failure is IOException or JsonException or UnauthorizedAccessException)
        {
            TalvoVia.Log.Warn($"Settings '{path}' could not be read ({failure.Message}); using the defaults.");
            return new();
        }
    }

    /// <summary>Writes the settings; false when the file cannot be written.</summary>
    public bool TrySave(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
            return true;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            TalvoVia.Log.Warn($"Settings '{path}' could not be saved: {failure.Message}");
            return false;
        }
    }
}
