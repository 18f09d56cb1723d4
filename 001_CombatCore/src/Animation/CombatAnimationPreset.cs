namespace CombatCore.Animation;

/// <summary>
/// The animation an attack plays; the client picks its clip per weapon family (Slash is the plain
/// weapon swing).
/// </summary>
public enum CombatAnimationPreset : byte
{
    Slash = 0,
    Thrust = 1,
    Cleave = 2,
    GroundPlunge = 3,
    Channel = 4,
    ThreatenUnarmed = 5,
    BowDraw = 6,
    MagicPulse = 7,
    MagicBurst = 8,
    ShieldBash = 9,
    Punch = 10,
    ThrowItem = 11,
}
