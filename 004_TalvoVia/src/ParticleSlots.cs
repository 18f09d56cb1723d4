using SFML.Graphics;
using SFML.System;

namespace TalvoVia;

public sealed partial class ParticlePool
{
    /// <summary>A free slot, or, when every slot is alive, the next one in round-robin order (the oldest burst's).</summary>
    internal ref Particle TakeSlot()
    {
        for (int i = 0; i < particles.Length; i++)
        {
            if (particles[i].Life <= 0f) return ref particles[i];
        }

        ref Particle stolen = ref particles[nextSteal];
        nextSteal = (nextSteal + 1) % particles.Length;
        return ref stolen;
    }
}

public sealed partial class Particles
{
    /// <summary>Batches the live particles of one blend into quads and draws them in one call.</summary>
    private void DrawBucket(RenderTarget target, byte blend, BlendMode mode)
    {
        uint count = 0;
        ReadOnlySpan<Particle> slots = pool.Slots;
        for (int i = 0; i < slots.Length; i++)
        {
            ref readonly Particle p = ref slots[i];
            if (p.Life <= 0f || p.Blend != blend) continue;
            float half = ParticleMath.CurrentSize(p) / 2f;
            Color color = ParticleMath.CurrentColor(p);
            vertices[count++] = new Vertex(p.Position + new Vector2f(-half, -half), color);
            vertices[count++] = new Vertex(p.Position + new Vector2f(half, -half), color);
            vertices[count++] = new Vertex(p.Position + new Vector2f(half, half), color);
            vertices[count++] = new Vertex(p.Position + new Vector2f(-half, half), color);
        }

        if (count > 0)
        {
            target.Draw(vertices, 0, count, PrimitiveType.Quads, new RenderStates(mode));
        }
    }
}
