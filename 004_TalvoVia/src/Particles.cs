using SFML.Graphics;
using SFML.System;

namespace TalvoVia;

public static class ParticleMath
{
    /// <summary>0 right after spawn, 1 at end of life (clamped); used to ease colour and size over the burst.</summary>
    public static float Aged(in Particle p) =>
        p.MaxLife > 0f ? 1f - Easing.Clamp01(p.Life / p.MaxLife) : 1f;

    /// <summary>Colour lerped from spawn to end, with alpha fading out as the particle ages.</summary>
    public static Color CurrentColor(in Particle p)
    {
        float t = Aged(p);
        byte r = (byte)Easing.Lerp(p.Color.R, p.EndColor.R, t);
        byte g = (byte)Easing.Lerp(p.Color.G, p.EndColor.G, t);
        byte b = (byte)Easing.Lerp(p.Color.B, p.EndColor.B, t);
        // Alpha follows the remaining life fraction directly rather than through Aged, so it
        // reaches 0 exactly as life runs out.
        byte a = (byte)(255f * (p.MaxLife > 0f ? Easing.Clamp01(p.Life / p.MaxLife) : 0f));
        return new Color(r, g, b, a);
    }

    /// <summary>Size lerped from spawn to end as the particle ages.</summary>
    public static float CurrentSize(in Particle p) => Easing.Lerp(p.Size, p.EndSize, Aged(p));
}

/// <summary>
/// Spawn description for <see cref="Particles.Burst(in BurstParams)"/> / <see cref="ParticlePool.Burst(in BurstParams)"/>.
/// Per-particle values get a fresh random angle/speed/life; the rest apply to every particle.
/// </summary>
/// <param name="Position">World spawn point; random outward velocity is <paramref name="Speed"/> times a 0.3..1.0 scale.</param>
/// <param name="Count">Particles to spawn; when the pool is full, live slots are reused.</param>
/// <param name="Color">Colour at spawn time.</param>
/// <param name="EndColor">Colour at end of life.</param>
/// <param name="Speed">Base outward speed (px/s); each particle draws 0.3..1.0 of it.</param>
/// <param name="Life">Base lifetime in seconds; each particle draws 0.5..1.0 of it.</param>
/// <param name="Size">Starting size in pixels.</param>
/// <param name="EndSize">Size at end of life.</param>
/// <param name="Gravity">Constant acceleration in px/s^2.</param>
/// <param name="Drag">Velocity damping in 1/s (0 disables it).</param>
/// <param name="Blend">Draw blend pass.</param>
public struct BurstParams
{
    public Vector2f Position;
    public int Count;
    public Color Color;
    public Color EndColor;
    public float Speed;
    public float Life;
    public float Size;
    public float EndSize;
    public Vector2f Gravity;
    public float Drag;
    public ParticleBlend Blend;

    /// <summary>Default burst settings with explicit position/count/color.</summary>
    public static BurstParams Default(Vector2f position, int count, Color color) => new()
    {
        Position = position,
        Count = count,
        Color = color,
        EndColor = color,
        Speed = 150f,
        Life = 0.6f,
        Size = 3f,
        EndSize = 3f,
        Gravity = new Vector2f(0f, 0f),
        Drag = 2f,
        Blend = ParticleBlend.Add,
    };
}

/// <summary>
/// Fixed-size, allocation-free particle pool with slot reuse. Burst fills slots
/// without per-frame allocation, so the footprint stays bounded.
/// Engine-thread only.
/// </summary>
public sealed partial class ParticlePool
{
    private readonly Particle[] particles;
    private readonly Random random;
    private int nextSteal;

    /// <summary>
    /// The seed makes bursts repeatable; without one each pool draws a different random sequence.
    /// </summary>
    public ParticlePool(int capacity = 512, int? randomSeed = null)
    {
        // A zero capacity would leave TakeSlot nothing to hand out.
        if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
        particles = new Particle[capacity];
        random = randomSeed is { } s ? new Random(s) : new Random();
    }

    /// <summary>Total slot count; never grows past this.</summary>
    public int Capacity => particles.Length;

    /// <summary>Slots whose <see cref="Particle.Life"/> is still above zero; diagnostic only.</summary>
    public int AliveCount
    {
        get
        {
            int alive = 0;
            // A full scan over every slot, so the cost grows with Capacity rather than with live
            // particles.
            for (int i = 0; i < particles.Length; i++)
                if (particles[i].Life > 0f) alive++;
            return alive;
        }
    }

    /// <summary>Raw slot array, observation only — use <see cref="Burst(in BurstParams)"/> instead of writing slots directly.</summary>
    public ReadOnlySpan<Particle> Slots => particles;

    /// <summary>Positional-argument convenience for the common "one shape, gravity 0" burst; see <see cref="BurstParams"/> for the full form.</summary>
    /// <param name="position">World spawn point.</param>
    /// <param name="count">Particles to spawn (see <see cref="BurstParams.Count"/>).</param>
    /// <param name="color">Colour at spawn (and, by default, end) time.</param>
    /// <param name="speed">Base outward speed in px/s.</param>
    /// <param name="life">Base lifetime in seconds.</param>
    /// <param name="size">Starting and ending size in pixels (no growth/shrink).</param>
    public void Burst(Vector2f position, int count, Color color, float speed, float life, float size = 3f)
    {
        var p = BurstParams.Default(position, count, color);
        p.Speed = speed;
        p.Life = life;
        p.Size = size;
        p.EndSize = size;
        Burst(in p);
    }

    /// <summary>Spawn <paramref name="p"/>.Count pooled particles; never allocates.</summary>
    public void Burst(in BurstParams p)
    {
        for (int i = 0; i < p.Count; i++)
        {
            double angle = random.NextDouble() * Math.PI * 2.0;
            // Each particle's speed is 0.3..1.0 of p.Speed, e.g. Speed 150 gives 45..150 px/s.
            float perParticleSpeed = (0.3f + 0.7f * (float)random.NextDouble()) * p.Speed;
            // Life is 0.5..1.0 of p.Life, so with Life 0.6 particles last 0.3..0.6 s.
            float perParticleLife = (0.5f + 0.5f * (float)random.NextDouble()) * p.Life;

            // TakeSlot may return a live slot, so every field below is written; none may keep a
            // value from the previous particle.
            ref Particle slot = ref TakeSlot();
            slot.Position = p.Position;
            slot.Velocity = new Vector2f(
                (float)Math.Cos(angle) * perParticleSpeed,
                (float)Math.Sin(angle) * perParticleSpeed);
            slot.Life = perParticleLife;
            // MaxLife keeps the starting life so colour, alpha and size can be read as a fraction
            // of it later.
            slot.MaxLife = perParticleLife;
            slot.Color = p.Color;
            slot.Size = p.Size;
            slot.EndColor = p.EndColor;
            slot.EndSize = p.EndSize;
            slot.Gravity = p.Gravity;
            slot.Drag = p.Drag;
            slot.Blend = (byte)p.Blend;
        }
    }

    /// <summary>
    /// Advances living particles: gravity accelerates velocity, velocity moves position,
    /// then drag damps velocity (<c>Motion.Damp</c>); Life ticks down and the particle
    /// is freed at or below zero.
    /// </summary>
    public void Tick(float deltaSeconds)
    {
        for (int i = 0; i < particles.Length; i++)
        {
            ref Particle p = ref particles[i];
            // Dead slots are skipped, so neither their motion nor their life changes.
            if (p.Life <= 0f) continue;

            p.Life -= deltaSeconds;
            // Life is clamped to 0 on expiry so AliveCount and the dead check both treat the slot
            // as free.
            if (p.Life <= 0f)
            {
                p.Life = 0f;
                continue;
            }

            // Order matters: gravity feeds velocity before the move, and drag applies after, so
            // damping affects the next frame's move.
            p.Velocity += p.Gravity * deltaSeconds;
            p.Position += p.Velocity * deltaSeconds;
            p.Velocity = Motion.Damp(p.Velocity, p.Drag, deltaSeconds);
        }
    }
}

/// <summary>
/// Fixed-capacity pool of world-space free particles with bursts and additive/alpha
/// blending.
/// </summary>
public sealed partial class Particles
{
    // One reusable quad buffer: 4 vertices per particle.
    private readonly Vertex[] vertices;
    /// <summary>
    /// The pool uses its default capacity of 512, which sizes the vertex buffer to 2048 vertices.
    /// </summary>
    private readonly ParticlePool pool;
    internal Particles()
    {
        pool = new ParticlePool();
        vertices = new Vertex[pool.Capacity * 4];
    }

    /// <summary>Live particle count right now, for diagnostics.</summary>
    public int AliveCount => pool.AliveCount;

    /// <summary>Total particle slots; bursts reuse slots rather than grow past this.</summary>
    public int Capacity => pool.Capacity;

    /// <summary>
    /// Positional convenience burst: <paramref name="color"/> at spawn and end time, no gravity,
    /// fixed size. Use <see cref="Burst(in BurstParams)"/> for the full form.
    /// </summary>
    /// <param name="position">World spawn point.</param>
    /// <param name="count">Particles to spawn.</param>
    /// <param name="color">Colour at spawn and end time.</param>
    /// <param name="speed">Base outward speed (px/s).</param>
    /// <param name="life">Base lifetime in seconds.</param>
    /// <param name="size">Starting and ending size in pixels.</param>
    public void Burst(Vector2f position, int count, Color color, float speed = 150f, float life = 0.6f, float size = 3f) =>
        pool.Burst(position, count, color, speed, life, size);

    /// <summary>Spawn particles per <paramref name="p"/>'s per-particle speed/life/angle draws; see <see cref="BurstParams"/>.</summary>
    public void Burst(in BurstParams p) => pool.Burst(in p);

    // Internal: stepped by the engine, not by game code.
    internal void Tick(float deltaSeconds) => pool.Tick(deltaSeconds);

    // Two passes so additive glow composites over alpha-blended particles.
    internal void Draw(RenderTarget target)
    {
        // Alpha goes first so the additive pass brightens over it; swapping them would let alpha
        // particles cover the glow.
        DrawBucket(target, (byte)ParticleBlend.Alpha, BlendMode.Alpha);
        DrawBucket(target, (byte)ParticleBlend.Add, BlendMode.Add);
    }

    /// <summary>
    /// Nothing to release: the vertex array is plain managed memory with no native handle.
    /// </summary>
    internal void Dispose()
    {
    }
}
