/*
 * Selects one of three launcher actions: play, help or version.
 */
namespace TheChallenger.Game;

/// <summary>Launcher modes.</summary>
public enum GameMode
{
    Play,
    Help,
    Version,
}
