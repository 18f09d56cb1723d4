namespace TalvoVia;

/// <summary>Blend mode a particle is drawn with.</summary>
public enum ParticleBlend : byte
{
    /// <summary>
    /// Stored as a byte so it fits the byte-sized Blend field of Particle.
    /// </summary>
    Add,
    Alpha
}
