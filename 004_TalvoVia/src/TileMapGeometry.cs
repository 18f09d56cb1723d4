using System;
using SFML.Graphics;
using SFML.System;

namespace TalvoVia;

/// <summary>
/// The pure geometry behind tile maps: where cells are in world
/// space, which texture rectangle they show, and how many vertices a chunk
/// generates with their correct texture coordinates and winding order.
/// </summary>
/// <remarks>
/// <para>
/// Everything here is SFML types only -- no window, graphics context or
/// rendering happens -- so the generation is unit-testable headless.
/// </para>
/// <para>
/// Convention: the tile index indexes the
/// tileset row-major left to right, so for a 4-column tileset tile 5 is
/// column 1, row 1 and its texture rectangle starts at
/// (1 * tileWidth, 1 * tileHeight).
/// </para>
/// </remarks>
public static class TileMapGeometry
{
    /// <summary>The world-space rectangle a cell occupies: its grid slot × tile size.</summary>
    public static FloatRect TileWorldRect(int gridX, int gridY, int tileWidth, int tileHeight)
    {
        if (tileWidth < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(tileWidth));
        }

        if (tileHeight < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(tileHeight));
        }

        // Casting to float before multiplying keeps large grid coordinates from overflowing int.
        // Cell (3, 2) with 16x16 tiles starts at (48, 32).
        return new FloatRect((float)gridX * tileWidth, (float)gridY * tileHeight, tileWidth, tileHeight);
    }

    /// <summary>
    /// The texture rectangle of a tile index in a row-major tileset of the
    /// given column count. Negative indexes are the "empty" marker and have
    /// no rectangle.
    /// </summary>
    public static IntRect TileSourceRect(int tileIndex, int tilesetColumns, int tileWidth, int tileHeight)
    {
        if (tileIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(tileIndex), "A negative tile index means 'empty' and has no source rectangle.");
        }

        if (tilesetColumns < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(tilesetColumns));
        }

        if (tileWidth < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(tileWidth));
        }

        if (tileHeight < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(tileHeight));
        }

        // No upper bound is checked: the row just grows with the index. Index 9 with 4 columns and
        // 16x16 tiles is column 1, row 2, starting at (16, 32).
        return new IntRect(
            (tileIndex % tilesetColumns) * tileWidth,
            (tileIndex / tilesetColumns) * tileHeight,
            tileWidth,
            tileHeight);
    }

    /// <summary>
    /// The vertex capacity a chunk needs: four per cell.
    /// Callers size their buffer with this bound and never reallocate, so a
    /// 16x16 chunk's capacity is a constant -- 1024 vertices.
    /// </summary>
    public static int MaxQuadVertices(int cellCount)
    {
        if (cellCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(cellCount));
        }

        // An overflow throws OverflowException instead of wrapping to a negative capacity. 256
        // cells need 1024 vertices.
        return checked(cellCount * VerticesPerQuad);
    }

    private const int VerticesPerQuad = 4;

    /// <summary>
    /// Writes one quad per populated cell into <paramref name="buffer"/> at
    /// <paramref name="offset"/>, corners clockwise from top-left, and returns
    /// how many vertices were written. The buffer is the caller's fixed
    /// capacity; an overflow is a sizing bug and throws.
    /// </summary>
    public static int AppendChunkQuads(
        Vertex[] buffer,
        int offset,
        TileChunkDefinition chunk,
        int chunkSize,
        int tileWidth,
        int tileHeight,
        int tilesetColumns,
        Color tint)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        ArgumentNullException.ThrowIfNull(chunk);
        // An offset equal to the buffer length is allowed, so a chunk with no populated cells can
        // append at the very end.
        if (offset < 0 || offset > buffer.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        if (chunkSize < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(chunkSize));
        }

        // Tile size and column count are validated only when a populated cell is reached. A chunk
        // with no populated cells returns 0 even with invalid sizes.
        var written = 0;
        foreach (var cell in chunk.Cells)
        {
            // Negative tiles are empty cells. They are skipped and take no buffer space.
            if (cell.Tile < 0)
            {
                continue;
            }

            // The check runs per populated cell. If it throws, the quads already written for this
            // chunk remain in the buffer.
            if (offset + written + VerticesPerQuad > buffer.Length)
            {
                throw new ArgumentException("The vertex buffer is too small for this chunk; size it with MaxQuadVertices.", nameof(buffer));
            }

            // Cell coordinates are local to the chunk. Cell (2, 3) in chunk (1, 0) with chunkSize
            // 16 lands in grid slot (18, 3).
            var world = TileWorldRect(chunk.X * chunkSize + cell.X, chunk.Y * chunkSize + cell.Y, tileWidth, tileHeight);
            var source = TileSourceRect(cell.Tile, tilesetColumns, tileWidth, tileHeight);
            var left = world.Left;
            var top = world.Top;
            var right = left + world.Width;
            var bottom = top + world.Height;
            var srcLeft = (float)source.Left;
            var srcTop = (float)source.Top;
            var srcRight = srcLeft + source.Width;
            var srcBottom = srcTop + source.Height;

            // Texture coordinates follow the same corner order as positions, so each tile is drawn
            // unflipped.
            buffer[offset + written++] = new Vertex(new Vector2f(left, top), tint, new Vector2f(srcLeft, srcTop));
            buffer[offset + written++] = new Vertex(new Vector2f(right, top), tint, new Vector2f(srcRight, srcTop));
            buffer[offset + written++] = new Vertex(new Vector2f(right, bottom), tint, new Vector2f(srcRight, srcBottom));
            buffer[offset + written++] = new Vertex(new Vector2f(left, bottom), tint, new Vector2f(srcLeft, srcBottom));
        }

        return written;
    }
}
