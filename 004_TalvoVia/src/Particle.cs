using SFML.Graphics;
using SFML.System;

namespace TalvoVia;

/// <summary>A single particle's world-space state and its start/end appearance.</summary>
public struct Particle
{
    /// <summary>
    /// Size and Color are start values that end at EndSize and EndColor; Life counts against
    /// MaxLife.
    /// </summary>
    public Vector2f Position;
    public Vector2f Velocity;
    public float Life;
    public float MaxLife;
    public Color Color;
    public float Size;
    public Color EndColor;
    public float EndSize;
    public Vector2f Gravity;
    public float Drag;
    /// <summary>
    /// Holds a ParticleBlend value cast to its byte representation.
    /// </summary>
    public byte Blend;
}
