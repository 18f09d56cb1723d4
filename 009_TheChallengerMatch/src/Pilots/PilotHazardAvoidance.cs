namespace TheChallenger.Match.Pilots;

/// <summary>
/// The one course correction that outranks everything a brain does: a body standing in a dangerous
/// telegraph that has already been warned steps clear of it before it thinks about what to cast or
/// where to rally.
///
/// Only kinds listed in <see cref="Dangerous"/> are avoided; every other telegraph is ignored.
/// </summary>
public static class PilotHazardAvoidance
{
    private static bool Dangerous(string kind)
        => kind is "meteor" or "impale" or "volley"
            or "lightning" or "burningGround" or "frostPatch"
            or "deathBurst" or "venomFissure";

    /// <summary>
    /// The nearest arena-interior point, stepping rings outward from the body, that is clear of every
    /// warned and still-live hazard telegraph — or <c>null</c> when the body is not in one at all, or
    /// no candidate point is clear.
    /// </summary>
    public static (float X, float Z)? Escape(float x, float z, int tick, ArenaGeometry arena,
        IReadOnlyList<ArenaTelegraph> telegraphs)
    {
        // A telegraph is avoided only from its warning tick up to, but not including, EndsAtTick.
        // Before the warning the pilot does not react to it.
        ArenaTelegraph[] dangerous = telegraphs
            .Where(t => Dangerous(t.Kind) && t.WarnedAtTick <= tick && tick < t.EndsAtTick)
            .ToArray();
        if (!dangerous.Any(t => Contains(t, x, z)))
        {
            return null;
        }

        // The search reaches twice the largest radius plus 2 m, in four rings of 16 headings. A 3
        // m radius gives 8 m, so rings at 2, 4, 6 and 8 m, 64 candidates in all.
        float reach = dangerous.Max(t => t.RadiusMeters) * 2f + 2f;
        (float X, float Z)? best = null;
        float bestDistance = float.MaxValue;
        for (int ring = 1; ring <= 4; ring++)
        {
            for (int step = 0; step < 16; step++)
            {
                float angle = step * MathF.PI * 2f / 16f;
                (float X, float Z) candidate = arena.Clamp(
                    x + MathF.Cos(angle) * reach * ring / 4f,
                    z + MathF.Sin(angle) * reach * ring / 4f,
                    1.5f);
                if (dangerous.Any(t => Contains(t, candidate.X, candidate.Z)))
                {
                    continue;
                }

                float distance = (candidate.X - x) * (candidate.X - x) + (candidate.Z - z) * (candidate.Z - z);
                if (distance < bestDistance)
                {
                    best = candidate;
                    bestDistance = distance;
                }
            }
        }

        return best;
    }

    public static bool Contains(ArenaTelegraph danger, float x, float z)
    {
        float lengthSquared = (danger.ToX - danger.X) * (danger.ToX - danger.X) + (danger.ToZ - danger.Z) * (danger.ToZ - danger.Z);
        // A zero-length telegraph collapses to a circle around its start; otherwise the nearest
        // point on the segment is found, making a capsule shape.
        float t = lengthSquared > 0f
            ? Math.Clamp(((x - danger.X) * (danger.ToX - danger.X) + (z - danger.Z) * (danger.ToZ - danger.Z)) / lengthSquared, 0f, 1f)
            : 0f;
        float offsetX = x - danger.X - (danger.ToX - danger.X) * t;
        float offsetZ = z - danger.Z - (danger.ToZ - danger.Z) * t;
        float reach = danger.RadiusMeters + 0.8f;  // the body's own radius
        return offsetX * offsetX + offsetZ * offsetZ < reach * reach;
    }
}
