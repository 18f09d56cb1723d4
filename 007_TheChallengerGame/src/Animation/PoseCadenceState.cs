/*
 * Holds which held pose frame is shown, its elapsed time and a refresh flag.
 */
namespace TheChallenger.Game.Animation;

/// <summary>Held pose animation state.</summary>
public struct PoseCadenceState
{
    public int FrameIndex;
    public float AccumulatedSeconds;
    public bool RefreshWhenVisible;
}
