using SFML.Graphics;
using SFML.System;

namespace TalvoVia;

/// <summary>Reusable buffers for <see cref="PushOutCascade"/>, so a step allocates nothing.</summary>
public sealed class PushOutScratch<T> where T : class
{
    internal readonly List<T> Queue = [];
    internal readonly HashSet<T> Visited = new(ReferenceEqualityComparer.Instance);
}

/// <summary>
/// Mass-weighted separation: a pusher overlapping another weighted body is pushed apart from it
/// along the axis of least overlap, each side moving by the other's share of the summed weight
/// (the lighter one moves more). A body that was moved pushes its own neighbours in turn.
/// Both bodies of a separated pair get the collision call; bodies without a weight only the pusher's.
/// </summary>
public static class PushOutCascade
{
    /// <summary>How many bodies one cascade may move at most.</summary>
    public const int MaximumCascade = 32;

    public static void Run<T>(T self, uint weight, IReadOnlyList<T> candidates, PushOutScratch<T> scratch, IPushOutDriver<T> driver) where T : class
    {
        var queue = scratch.Queue;
        var visited = scratch.Visited;
        queue.Clear();
        visited.Clear();
        queue.Add(self);
        visited.Add(self);
        for (var head = 0; head < queue.Count && head < MaximumCascade; head++)
        {
            var current = queue[head];
            var currentWeight = head == 0 ? weight : driver.GetWeight(current) ?? weight;
            for (var index = 0; index < candidates.Count; index++)
            {
                var other = candidates[index];
                if (ReferenceEquals(other, current) || driver.IsDead(other) || driver.IsDead(current))
                {
                    continue;
                }

                var a = driver.GetBounds(current);
                var b = driver.GetBounds(other);
                if (!a.Intersects(b))
                {
                    continue;
                }

                if (head == 0)
                {
                    driver.OnCollision(self, other);
                }

                // A body reached by the cascade is not pushed back into the one that moved it.
                if (driver.GetWeight(other) is not { } otherWeight || (head > 0 && visited.Contains(other)))
                {
                    continue;
                }

                var separation = Separation(a, b);
                var total = (double)currentWeight + otherWeight;
                var currentShare = total == 0 ? 0.5f : (float)(otherWeight / total);
                // A body reached by the cascade keeps the place its pusher gave it and only passes its share on.
                if (head == 0)
                {
                    driver.Displace(current, separation * currentShare);
                }

                driver.Displace(other, -separation * (1f - currentShare));
                if (head == 0)
                {
                    // The pair no longer overlaps when the other body's turn comes, so it hears of it now.
                    driver.OnCollision(other, self);
                }

                if (currentShare < 1f && visited.Add(other))
                {
                    queue.Add(other);
                }
            }
        }

        queue.Clear();
        visited.Clear();
    }

    /// <summary>The smallest move of <paramref name="a"/> that ends its overlap with <paramref name="b"/>.</summary>
    internal static Vector2f Separation(FloatRect a, FloatRect b)
    {
        var pushLeft = (a.Left + a.Width) - b.Left;
        var pushRight = (b.Left + b.Width) - a.Left;
        var pushUp = (a.Top + a.Height) - b.Top;
        var pushDown = (b.Top + b.Height) - a.Top;
        var x = pushLeft < pushRight ? -pushLeft : pushRight;
        var y = pushUp < pushDown ? -pushUp : pushDown;
        return Math.Abs(x) <= Math.Abs(y) ? new Vector2f(x, 0f) : new Vector2f(0f, y);
    }
}
