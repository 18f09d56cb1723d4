using SFML.Graphics;
using SFML.System;
using TheChallenger.Game.Animation;

namespace TheChallenger.Game;

/// <summary>
/// Placement of one rigged unit for a single frame.
/// </summary>
/// <param name="Screen">Unit centre in screen pixels.</param>
/// <param name="RadiusPixels">Unit radius; the pose scales with it.</param>
/// <param name="Color">Faction or agent tint.</param>
/// <param name="FacingDegrees">Aim facing; the rig composite rotates with it.</param>
/// <param name="Loadout">Equipment the piece set is built from.</param>
/// <param name="Breath">Idle breath multiplier, 1 = unmodulated.</param>
/// <param name="Recoil">Attack recoil amount, positive pulls the weapon side back.</param>
/// <param name="Alpha">Transparency, fade overlays use less than 255.</param>
/// <param name="Fallen">A fallen rig collapses along its facing axis.</param>
/// <param name="Clip">Animation clip id from the project; empty persists the pose baked at load.</param>
/// <param name="Swing">Optional attack-swing snapshot; slash pieces translate along it.</param>
public readonly record struct RigPaint(
    Vector2f Screen,
    float RadiusPixels,
    Color Color,
    float FacingDegrees,
    UnitRigLoadout Loadout,
    float Breath = 1f,
    float Recoil = 0f,
    byte Alpha = 255,
    bool Fallen = false,
    string Clip = "",
    SwingSample? Swing = null);
