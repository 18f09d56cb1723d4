/*
 * Stores a bounded rectangle of cells, where only cells carrying collision layers are recorded,
 * and searches it with four-connected A* using unit step costs and a visit budget. FindPath keeps
 * all its search state in locals, so calls share only the blocker dictionary. The search runs
 * first; then Reconstruct walks the parent links back from the goal. When the request asks for
 * smoothing, Smooth then drops intermediate points wherever HasLineOfSight finds a clear straight
 * segment.
 */
namespace TalvoVia;

/// <summary>
/// A coordinate in a navigation grid.
/// </summary>
public readonly record struct GridPoint(int X, int Y);

/// <summary>
/// Describes one uncached search over a deterministic occupancy grid.
/// </summary>
public sealed record PathRequest(
    GridPoint Start, GridPoint Goal,
    CollisionLayer BlockingLayers = CollisionLayer.World,
    int MaximumVisited = 4_096, bool Smooth = false);

/// <summary>
/// The complete outcome of a bounded search.
/// </summary>
public sealed record PathResult(
    bool Found, IReadOnlyList<GridPoint> Points, int VisitedCount, string? Error = null);

/// <summary>
/// A bounded, deterministic four-connected A* grid backed by sparse blockers.
/// </summary>
public sealed class NavigationGrid
{
    /// <summary>
    /// The order is up, right, down, left. It fixes the enqueue order, and so how ties between
    /// equal paths are broken.
    /// </summary>
    private static readonly GridPoint[] Neighbors =
    {
        new GridPoint(0, -1), new GridPoint(1, 0), new GridPoint(0, 1), new GridPoint(-1, 0),
    };

    /// <summary>
    /// Holds only cells with a non-None layer set, so a missing key means the cell is passable
    /// under every mask.
    /// </summary>
    private readonly Dictionary<GridPoint, CollisionLayer> blocked = new();

    /// <summary>
    /// Creates an empty navigation grid.
    /// </summary>
    public NavigationGrid(int width, int height, int originX = 0, int originY = 0)
    {
        // Only the size is checked; the origin may be any value, including a negative one.
        if (width < 1 || height < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }
        Width = width;
        Height = height;
        OriginX = originX;
        OriginY = originY;
    }

    public int Width { get; }

    public int Height { get; }

    public int OriginX { get; }

    public int OriginY { get; }

    /// <summary>
    /// Marks cells as blocked by the supplied layers, or passable with
    /// <see cref="CollisionLayer.None"/>.
    /// </summary>
    public void SetBlocked(GridPoint point, CollisionLayer layers)
    {
        if (!Contains(point))
        {
            throw new ArgumentOutOfRangeException(nameof(point));
        }
        // Removing the entry keeps the dictionary sparse and leaves IsBlocked's missing-key case
        // in charge of passable cells.
        if (layers == CollisionLayer.None)
        {
            blocked.Remove(point);
        }
        else
        {
            blocked[point] = layers;
        }
    }

    /// <summary>
    /// Determines whether <paramref name="point"/> is in bounds.
    /// </summary>
    public bool Contains(GridPoint point) =>
        point.X >= OriginX && point.X < OriginX + Width &&
        point.Y >= OriginY && point.Y < OriginY + Height;

    /// <summary>
    /// Finds a route without retaining mutable search state.
    /// </summary>
    public PathResult FindPath(
        PathRequest request,
        CancellationToken cancellationToken = default)
    {
        // Bounds are tested before the budget, so an out-of-grid request returns an error even
        // when its budget is invalid. Only the goal is tested against the mask below; a blocked
        // start is still expanded.
        if (!Contains(request.Start) || !Contains(request.Goal))
        {
            return new PathResult(
                false, Array.Empty<GridPoint>(), 0, "PATH_OUTSIDE_GRID");
        }
        if (request.MaximumVisited < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(request.MaximumVisited));
        }
        if (IsBlocked(request.Goal, request.BlockingLayers))
        {
            return new PathResult(
                false, Array.Empty<GridPoint>(), 0, "PATH_GOAL_BLOCKED");
        }

        // Tuples compare field by field: lowest F first, then lowest H (nearer the goal), then
        // insertion order, which keeps tie-breaking deterministic.
        var open = new PriorityQueue<GridPoint, (int F, int H, int Order)>();
        var cameFrom = new Dictionary<GridPoint, GridPoint>();
        var cost = new Dictionary<GridPoint, int> { [request.Start] = 0 };
        int order = 0, visited = 0;
        // For example, a start of (0,0) and a goal of (3,2) give H = 5 and F = 0 + 5 = 5.
        open.Enqueue(request.Start, (
            Heuristic(request.Start, request.Goal),
            Heuristic(request.Start, request.Goal), order++));

        // There is no closed set. A cell re-enqueued at a lower cost leaves stale entries that are
        // still dequeued and counted as visited.
        while (open.TryDequeue(out GridPoint current, out _))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Every dequeue counts, the goal's included. When the start equals the goal and the
            // budget is 1, visited becomes 1 and the path [start] is returned.
            if (++visited > request.MaximumVisited)
            {
                return new PathResult(
                    false, Array.Empty<GridPoint>(), visited, "PATH_BUDGET_EXCEEDED");
            }
            if (current == request.Goal)
            {
                var points = Reconstruct(cameFrom, current);
                return new PathResult(true, request.Smooth
                    ? Smooth(points, request.BlockingLayers) : points, visited);
            }
            foreach (GridPoint delta in Neighbors)
            {
                var next = new GridPoint(current.X + delta.X, current.Y + delta.Y);
                if (!Contains(next) || IsBlocked(next, request.BlockingLayers))
                {
                    continue;
                }
                int tentative = cost[current] + 1;
                // An equal cost does not replace the parent, so the first-discovered route wins.
                if (cost.TryGetValue(next, out int existing) && existing <= tentative)
                {
                    continue;
                }
                cost[next] = tentative;
                cameFrom[next] = current;
                int priorityHeuristic = Heuristic(next, request.Goal);
                open.Enqueue(next, (
                    tentative + priorityHeuristic, priorityHeuristic, order++));
            }
        }
        return new PathResult(false, Array.Empty<GridPoint>(), visited, "PATH_NOT_FOUND");
    }

    /// <summary>
    /// A cell blocks only if its stored layers share a bit with the mask; a cell marked on other
    /// layers is passable.
    /// </summary>
    private bool IsBlocked(GridPoint point, CollisionLayer mask) =>
        blocked.TryGetValue(point, out CollisionLayer layers) && (layers & mask) != CollisionLayer.None;

    /// <summary>
    /// Manhattan distance equals the minimum number of unit moves on a four-connected grid, so it
    /// never overestimates.
    /// </summary>
    private static int Heuristic(GridPoint a, GridPoint b) =>
        Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y);

    private static List<GridPoint> Reconstruct(
        Dictionary<GridPoint, GridPoint> cameFrom, GridPoint current)
    {
        var reversed = new List<GridPoint> { current };
        // The start has no parent entry, which ends the walk; the out argument overwrites current
        // at each step.
        while (cameFrom.TryGetValue(current, out current))
        {
            reversed.Add(current);
        }
        reversed.Reverse();
        return reversed;
    }

    private IReadOnlyList<GridPoint> Smooth(
        List<GridPoint> path, CollisionLayer mask)
    {
        if (path.Count < 3)
        {
            return path;
        }
        var smoothed = new List<GridPoint> { path[0] };
        // Greedy scan: from each anchor, it searches back from the end for the farthest visible
        // point. The neighbouring point is taken without a check, so every pass advances. For a
        // five-point path where p0 can see p4, the result is [p0, p4].
        for (int anchor = 0; anchor < path.Count - 1;)
        {
            int next = path.Count - 1;
            while (next > anchor + 1 &&
                !HasLineOfSight(path[anchor], path[next], mask))
            {
                next--;
            }
            smoothed.Add(path[next]);
            anchor = next;
        }
        return smoothed;
    }

    /// <summary>
    /// Traces the grid cells crossed by a segment. Endpoints are inclusive,
    /// and any overlapping blocker invalidates the line. Adjacent diagonal
    /// cells may be crossed and are not inferred to form a corner.
    /// </summary>
    public bool HasLineOfSight(
        GridPoint start, GridPoint end, CollisionLayer mask)
    {
        if (!Contains(start))
        {
            throw new ArgumentOutOfRangeException(nameof(start));
        }
        if (!Contains(end))
        {
            throw new ArgumentOutOfRangeException(nameof(end));
        }
        // This is integer Bresenham with one combined error term. dy is stored negative, and both
        // axes may step in a single iteration. For example, (0,0) to (2,1) visits (0,0), (1,1) and
        // (2,1).
        int x = start.X, y = start.Y;
        int dx = Math.Abs(end.X - x), sx = x < end.X ? 1 : -1;
        int dy = -Math.Abs(end.Y - y), sy = y < end.Y ? 1 : -1;
        int error = dx + dy;
        while (true)
        {
            // The blocker test comes before the end test, so both endpoints are checked.
            if (IsBlocked(new GridPoint(x, y), mask))
            {
                return false;
            }
            if (x == end.X && y == end.Y)
            {
                return true;
            }
            int doubled = 2 * error;
            if (doubled >= dy)
            {
                error += dy;
                x += sx;
            }
            if (doubled <= dx)
            {
                error += dx;
                y += sy;
            }
        }
    }
}
