namespace TalvoVia;

/// <summary>
/// File names of the data-driven scene definition inside the data folder.
/// </summary>
public sealed class SceneConfig
{
    /// <summary>
    /// A shared instance. The init-only properties keep it unchanged after construction.
    /// </summary>
    public static SceneConfig Default { get; } = new();

    public string SpritesFile { get; init; } = "sprites.json";
    public string ObjectsFile { get; init; } = "objects.json";
    public string RoomsFile { get; init; } = "rooms.json";
}
