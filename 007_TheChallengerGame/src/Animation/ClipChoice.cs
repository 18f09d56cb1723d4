namespace TheChallenger.Game.Animation;

/// <summary>
/// The clip a unit should play: the rig's own clip name first, the generic Lufulus clip when the rig lacks it,
/// and the locomotion gait the choice was made in (null for attacks and deaths).
/// </summary>
public sealed class ClipChoice
{
    public ClipChoice(string preferred, string lufulusClip)
    {
        Preferred = preferred;
        LufulusClip = lufulusClip;
    }

    public ClipChoice(string preferred, string lufulusClip, string gait)
        : this(preferred, lufulusClip) => Gait = gait;

    public string Preferred { get; }

    public string LufulusClip { get; }

    public string? Gait { get; set; }
}
