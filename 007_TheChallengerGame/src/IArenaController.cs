namespace TheChallenger.Game;

/// <summary>Controller lifecycle; render code uses only the view and verbs.</summary>
public interface IArenaController : IArenaView, IArenaVerbs
{
    /// <summary>
    /// Stops the controller and ends its lifecycle.
    /// </summary>
    void Shutdown();
}
