// Stand-in for the outside LufulusOnline simulation (its walkability grid and A* path search): written from its callers in 009.
using LufulusOnline.Simulation.World;
using Stride.Core.Mathematics;

namespace LufulusOnline.Shared.Navigation;

/// <summary>
/// One arena's floor as square cells: a cell is walkable when a body of the character radius fits
/// at its centre inside the movement bounds and clear of walls, pillars and cover.
/// </summary>
public sealed class NavigationGrid
{
    private readonly bool[] _walkable;
    private readonly float _originX;
    private readonly float _originZ;

    public NavigationGrid(float cellSize, ArenaLayout arena, float characterRadius, Vector3 center)
    {
        ArgumentNullException.ThrowIfNull(arena);
        if (cellSize <= 0f)
            throw new ArgumentOutOfRangeException(nameof(cellSize));
        CellSize = cellSize;
        Width = Math.Max(1, (int)MathF.Ceiling(arena.MovementBounds.X * 2f / cellSize));
        Height = Math.Max(1, (int)MathF.Ceiling(arena.MovementBounds.Y * 2f / cellSize));
        _originX = center.X - Width * cellSize * 0.5f;
        _originZ = center.Z - Height * cellSize * 0.5f;
        _walkable = new bool[Width * Height];
        for (var row = 0; row < Height; row++)
        {
            for (var column = 0; column < Width; column++)
            {
                var x = _originX + (column + 0.5f) * cellSize;
                var z = _originZ + (row + 0.5f) * cellSize;
                _walkable[row * Width + column] = arena.IsOpen(x, z, characterRadius);
            }
        }
    }

    public float CellSize { get; }
    public int Width { get; }
    public int Height { get; }

    public bool IsWalkable(float x, float z)
        => TryCell(x, z, out var column, out var row) && _walkable[row * Width + column];

    /// <summary>
    /// Waypoints from <paramref name="start"/> to <paramref name="goal"/> (cell centres, the goal
    /// last) along an 8-connected A* route that cuts no blocked corner; empty when the goal cannot
    /// be reached.
    /// </summary>
    public IReadOnlyList<(float X, float Z)> FindPath((float X, float Z) start, (float X, float Z) goal)
    {
        if (!TryCell(start.X, start.Z, out var sc, out var sr) || !TryCell(goal.X, goal.Z, out var gc, out var gr))
            return [];
        var from = Nearest(sc, sr);
        var to = Nearest(gc, gr);
        if (from < 0 || to < 0)
            return [];
        var cost = new float[_walkable.Length];
        Array.Fill(cost, float.MaxValue);
        var parent = new int[_walkable.Length];
        Array.Fill(parent, -1);
        var open = new PriorityQueue<int, float>();
        cost[from] = 0f;
        open.Enqueue(from, Heuristic(from, to));
        while (open.TryDequeue(out var cell, out _))
        {
            if (cell == to)
                break;
            int column = cell % Width, row = cell / Width;
            for (var dr = -1; dr <= 1; dr++)
            {
                for (var dc = -1; dc <= 1; dc++)
                {
                    if (dr == 0 && dc == 0)
                        continue;
                    int nc = column + dc, nr = row + dr;
                    if (!Open(nc, nr) || (dr != 0 && dc != 0 && (!Open(column + dc, row) || !Open(column, row + dr))))
                        continue;
                    var next = nr * Width + nc;
                    var step = dr != 0 && dc != 0 ? 1.41421356f : 1f;
                    if (cost[cell] + step >= cost[next])
                        continue;
                    cost[next] = cost[cell] + step;
                    parent[next] = cell;
                    open.Enqueue(next, cost[next] + Heuristic(next, to));
                }
            }
        }
        if (from != to && parent[to] < 0)
            return [];
        var path = new List<(float X, float Z)> { goal };
        for (var cell = parent[to]; cell >= 0 && cell != from; cell = parent[cell])
            path.Add(Center(cell));
        path.Reverse();
        return path;
    }

    private bool TryCell(float x, float z, out int column, out int row)
    {
        column = (int)MathF.Floor((x - _originX) / CellSize);
        row = (int)MathF.Floor((z - _originZ) / CellSize);
        return column >= 0 && row >= 0 && column < Width && row < Height;
    }

    private bool Open(int column, int row)
        => column >= 0 && row >= 0 && column < Width && row < Height && _walkable[row * Width + column];

    /// <summary>The cell itself when open, else the closest open cell within a few rings.</summary>
    private int Nearest(int column, int row)
    {
        for (var ring = 0; ring <= 4; ring++)
        {
            for (var dr = -ring; dr <= ring; dr++)
            {
                for (var dc = -ring; dc <= ring; dc++)
                {
                    if (Math.Max(Math.Abs(dr), Math.Abs(dc)) == ring && Open(column + dc, row + dr))
                        return (row + dr) * Width + column + dc;
                }
            }
        }
        return -1;
    }

    private float Heuristic(int a, int b)
    {
        float dx = Math.Abs(a % Width - b % Width), dz = Math.Abs(a / Width - b / Width);
        return dx + dz - 0.58578644f * MathF.Min(dx, dz);
    }

    private (float X, float Z) Center(int cell)
        => (_originX + (cell % Width + 0.5f) * CellSize, _originZ + (cell / Width + 0.5f) * CellSize);
}
