namespace TheChallenger.Game.Animation;

/// <summary>Yaw facing state.</summary>
public struct FacingState
{
    /// <summary>
    /// Only meaningful when HasValue is true.
    /// </summary>
    public float Degrees;
    public bool HasValue;
}
