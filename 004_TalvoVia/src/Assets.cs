using System.Text.Json;
using SFML.Graphics;

namespace TalvoVia;

/// <summary>
/// The game's files under <see cref="Root"/> (relative roots resolve beside the executable):
/// scene data in <c>.Data</c>, images in <c>.Images</c>, fonts in <c>.Fonts</c>. Textures load once.
/// </summary>
public static class Assets
{
    public const string DataFolderName = ".Data";
    public const string ImagesFolderName = ".Images";
    public const string FontsFolderName = ".Fonts";

    private static readonly Dictionary<string, Texture> textures = new(StringComparer.OrdinalIgnoreCase);
    private static readonly JsonSerializerOptions jsonOptions = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public static string Root { get; set; } = ".Resources";

    /// <summary>The full path of a file in one of the asset folders.</summary>
    public static string PathOf(string folder, string file) =>
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, Root, folder, file));

    /// <summary>Reads a JSON file of the data folder; a missing file throws <see cref="FileNotFoundException"/>.</summary>
    public static T? LoadJson<T>(string file) =>
        JsonSerializer.Deserialize<T>(File.ReadAllText(PathOf(DataFolderName, file)), jsonOptions);

    /// <summary>
    /// A texture of the images folder. A missing image falls back to the engine's blank
    /// <c>__missing__.png</c>, with a warning.
    /// </summary>
    internal static Texture GetTexture(string file)
    {
        if (textures.TryGetValue(file, out var cached))
        {
            return cached;
        }

        var path = PathOf(ImagesFolderName, file);
        if (!File.Exists(path))
        {
            Log.Warn($"Image '{path}' not found; using {SceneJson.MissingImageName}.");
            path = PathOf(ImagesFolderName, SceneJson.MissingImageName);
            if (!File.Exists(path))
            {
                // The engine's own copy, beside the executable.
                path = Path.Combine(AppContext.BaseDirectory, ".Resources", ImagesFolderName, SceneJson.MissingImageName);
            }
        }

        var texture = new Texture(path);
        textures[file] = texture;
        return texture;
    }

    /// <summary>Releases every loaded texture.</summary>
    public static void UnloadAll()
    {
        foreach (var texture in textures.Values)
        {
            texture.Dispose();
        }

        textures.Clear();
    }
}

/// <summary>Fragment shaders compiled once per key.</summary>
public static class Shaders
{
    private static readonly Dictionary<string, Shader> cache = new(StringComparer.Ordinal);

    /// <summary>The compiled shader, or null when shaders are unavailable or the source does not compile.</summary>
    public static Shader? GetFragmentFromSource(string key, string fragmentSource)
    {
        if (cache.TryGetValue(key, out var shader))
        {
            return shader;
        }

        if (!Shader.IsAvailable)
        {
            return null;
        }

        try
        {
            shader = Shader.FromString(null, null, fragmentSource);
        }
        catch (Exception failure)
        {
            Log.Warn($"Shader '{key}' unavailable: {failure.Message}");
            return null;
        }

        cache[key] = shader;
        return shader;
    }

    public static void UnloadAll()
    {
        foreach (var shader in cache.Values)
        {
            shader.Dispose();
        }

        cache.Clear();
    }
}

public static class Global
{
    public static double ToRad(double degrees) => degrees * Math.PI / 180.0;

    public static double ToDegrees(double radians) => radians * 180.0 / Math.PI;

    /// <summary>A new sprite of an image in the images folder; a missing file throws, naming the path.</summary>
    public static Sprite GetSprite(string file)
    {
        var path = Assets.PathOf(Assets.ImagesFolderName, file);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"Image not found: {path}", path);
        }

        return new Sprite(Assets.GetTexture(file));
    }
}

/// <summary>The sounds a game opened, released when the game ends.</summary>
public static class Audio
{
    private static readonly List<IDisposable> opened = [];

    /// <summary>Hands a sound or sound buffer to the engine, which releases it at shutdown.</summary>
    public static T Keep<T>(T sound) where T : IDisposable
    {
        lock (opened) opened.Add(sound);
        return sound;
    }

    /// <summary>Stops and releases every kept sound, the most recent first (sounds before their buffers).</summary>
    public static void ShutDown()
    {
        lock (opened)
        {
            for (var index = opened.Count - 1; index >= 0; index--)
            {
                opened[index].Dispose();
            }

            opened.Clear();
        }
    }
}

public static class Easing
{
    public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;

    public static float Lerp(float from, float to, float t) => from + ((to - from) * t);
}

/// <summary>Which instances block light.</summary>
public static class Solids
{
    /// <summary>By default every instance that collides.</summary>
    public static Predicate<GameObject> Filter { get; set; } = instance => instance.HasCollision;
}
