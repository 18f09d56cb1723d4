using SFML.Audio;
using TalvoVia;

namespace TheChallenger.Game;

/// <summary>
/// The named sound cues (<c>.Resources/.Sounds/&lt;name&gt;.wav</c>), each loaded once and played
/// only while the player's settings have sound on. The engine releases them at shutdown.
/// </summary>
public static class GameSounds
{
    public const string FolderName = ".Sounds";

    private static readonly Dictionary<string, Sound?> Voices = new(StringComparer.Ordinal);
    // The engine releases the sounds when its game ends, so a later game loads them again.
    private static TalvoVia.Game? _owner;

    /// <summary>Plays the cue at a volume of 0..100; an unknown or unreadable cue stays silent.</summary>
    public static void Play(string name, float volume)
    {
        var game = TalvoVia.Game.ActiveGame;
        if (game?.RoomData is ChallengerRooms { Settings.SoundEnabled: false }) return;
        if (_owner != game) { Voices.Clear(); _owner = game; }
        if (!Voices.TryGetValue(name, out var sound))
        {
            Voices[name] = sound = Load(name);
        }
        if (sound is null) return;
        sound.Volume = Math.Clamp(volume, 0f, 100f);
        sound.Play();
    }

    private static Sound? Load(string name)
    {
        var path = Assets.PathOf(FolderName, name + ".wav");
        try
        {
            if (!File.Exists(path)) throw new FileNotFoundException("missing", path);
            var buffer = Audio.Keep(new SoundBuffer(path));
            return Audio.Keep(new Sound(buffer));
        }
        catch (Exception failure)
        {
            Log.Warn($"Sound '{path}' could not be loaded: {failure.Message}");
            return null;
        }
    }
}
