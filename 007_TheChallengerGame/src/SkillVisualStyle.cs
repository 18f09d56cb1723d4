/*
 * Maps a numeric skill id to a display name and RGB colour through one fixed lookup.
 */
namespace TheChallenger.Game;

public readonly record struct SkillVisualStyle(string Name, byte R, byte G, byte B)
{
    /// <summary>
    /// Unlisted ids, such as 2014, yield default: a null Name and colour 0,0,0.
    /// </summary>
    public static SkillVisualStyle For(int id) => id switch
    {
        2009 => new("Weapon Swap", 230, 222, 185),
        2010 => new("Taunt", 255, 155, 74),
        2011 => new("Wide Cleave", 255, 216, 131),
        2012 => new("Guard Stance", 130, 200, 255),
        2013 => new("Seismic Charge", 233, 183, 100),
        2016 => new("Poison Arrow", 158, 226, 94),
        2017 => new("Storm Link", 118, 211, 255),
        2018 => new("Blink", 201, 160, 255),
        _ => default
    };
}
