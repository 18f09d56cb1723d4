/*
 * Indexes items under every square cell that their bounds overlap, keeping one list per cell in a
 * dictionary keyed by both cell indices packed into a long. Query walks the cells an area overlaps
 * and adds each item once, even when it spans several cells, in cell order and then insertion
 * order. Clear empties the lists and pools them, so a later round of Insert calls refills those
 * lists.
 */
using System;
using System.Collections.Generic;
using SFML.Graphics;
using SFML.System;

namespace TalvoVia;

/// <summary>
/// A deterministic uniform-grid broad-phase index.
/// </summary>
public sealed class SpatialGrid<T> where T : class
{
    public SpatialGrid(float cellSize)
    {
        // A non-positive or NaN size falls back to 1, so CellIndex never divides by zero or by a
        // negative.
        this.cellSize = cellSize > 0f ? cellSize : 1f;
    }

    private readonly float cellSize;
    private readonly Dictionary<long, List<T>> cells = new();
    private readonly Stack<List<T>> bucketPool = new();
    private readonly HashSet<T> querySeen = new(ReferenceEqualityComparer.Instance);

    public float CellSize
    {
        get { return cellSize; }
    }

    public void Clear()
    {
        foreach (KeyValuePair<long, List<T>> pair in cells)
        {
            pair.Value.Clear();
            bucketPool.Push(pair.Value);
        }
        cells.Clear();
    }

    public void Insert(T item, FloatRect bounds)
    {
        int minCellX = CellIndex(bounds.Left);
        int minCellY = CellIndex(bounds.Top);
        // The far edge counts as overlapping: bounds at X 0 with width 32 and cell size 32 reach
        // cell 1 as well as cell 0, because floor(32/32) is 1.
        int maxCellX = CellIndex(bounds.Left + bounds.Width);
        int maxCellY = CellIndex(bounds.Top + bounds.Height);

        for (int cy = minCellY; cy <= maxCellY; cy++)
        {
            for (int cx = minCellX; cx <= maxCellX; cx++)
            {
                Bucket(cx, cy).Add(item);
            }
        }
    }

    public void Query(FloatRect area, List<T> results)
    {
        int minCellX = CellIndex(area.Left);
        int minCellY = CellIndex(area.Top);
        int maxCellX = CellIndex(area.Left + area.Width);
        int maxCellY = CellIndex(area.Top + area.Height);

        // querySeen removes duplicates only within one call, while results is appended to and
        // never cleared here.
        querySeen.Clear();
        for (int cy = minCellY; cy <= maxCellY; cy++)
        {
            for (int cx = minCellX; cx <= maxCellX; cx++)
            {
                if (!cells.TryGetValue(Key(cx, cy), out List<T>? bucket))
                {
                    continue;
                }

                for (int i = 0; i < bucket.Count; i++)
                {
                    T item = bucket[i];
                    if (querySeen.Add(item))
                    {
                        results.Add(item);
                    }
                }
            }
        }
    }

    private List<T> Bucket(int cx, int cy)
    {
        long key = Key(cx, cy);
        if (!cells.TryGetValue(key, out List<T>? bucket))
        {
            // Recycle a previously-used bucket's already-grown backing array instead of
            // allocating a fresh List<T>, so Clear() is followed by refilling rather
            // than by re-allocating bucket-by-bucket all over again.
            bucket = bucketPool.Count > 0 ? bucketPool.Pop() : new List<T>();
            cells[key] = bucket;
        }

        return bucket;
    }

    private int CellIndex(float value)
    {
        // Floor rather than truncation, so -0.5 with cell size 1 lands in cell -1, not cell 0.
        return (int)Math.Floor(value / cellSize);
    }

    private static long Key(int cx, int cy)
    {
        // Y is cast to uint before the or, so its sign bits do not overwrite the upper half that
        // holds X: (1, -1) gives 0x1FFFFFFFF.
        return ((long)cx << 32) | (uint)cy;
    }
}
