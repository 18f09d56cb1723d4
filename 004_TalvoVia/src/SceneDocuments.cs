namespace TalvoVia;

/// <summary>sprites.json: <c>{ "sprites": [ { "id": "crate", "file": "crate.png" } ] }</c>.</summary>
public sealed class SpritesDocument
{
    public List<SpriteDefinition> Sprites { get; set; } = [];
}

/// <summary>One sprite: its image, animation strip, origin, collision mask and optional auto-tiling.</summary>
public sealed class SpriteDefinition
{
    public string Id { get; set; } = "";
    public string File { get; set; } = "";
    /// <summary>Horizontal strip of equal frames.</summary>
    public int Frames { get; set; }
    public float Fps { get; set; }
    /// <summary>An <see cref="Alignment"/> name such as "center" or "top-left".</summary>
    public string? Origin { get; set; }
    public float? OriginX { get; set; }
    public float? OriginY { get; set; }
    public int MaskWidth { get; set; }
    public int MaskHeight { get; set; }
    public string? MaskAlignment { get; set; }
    public float OffsetX { get; set; }
    public float OffsetY { get; set; }
    public float Scale { get; set; }
    public string? AutoTileMode { get; set; }
    public int? AutoTileWidth { get; set; }
    public int? AutoTileHeight { get; set; }
    public int? AutoTileColumns { get; set; }
    public string? AutoTileConnectionKey { get; set; }
    /// <summary>How far (pixels) a neighbour may sit off the exact grid step and still connect.</summary>
    public float AutoTileTolerance { get; set; }
}

/// <summary>A resolved sprite definition with every default applied.</summary>
public sealed class SpriteAsset(
    string file, int frames, float fps, Alignment origin, int maskWidth, int maskHeight, Alignment maskAlignment,
    float offsetX, float offsetY, float scale, float? originX, float? originY)
{
    public string File { get; } = file;
    public int Frames { get; } = frames;
    public float Fps { get; } = fps;
    public Alignment Origin { get; } = origin;
    public int MaskWidth { get; } = maskWidth;
    public int MaskHeight { get; } = maskHeight;
    public Alignment MaskAlignment { get; } = maskAlignment;
    public float OffsetX { get; } = offsetX;
    public float OffsetY { get; } = offsetY;
    public float Scale { get; } = scale;
    public float? OriginX { get; } = originX;
    public float? OriginY { get; } = originY;
}

/// <summary>An auto-tile atlas: tiles of TileWidth x TileHeight, Columns per row, one per connection mask.</summary>
public sealed record AutoTileAsset(
    string File, int TileWidth, int TileHeight, int Columns, AutoTileUpdateMode UpdateMode, float Tolerance, string ConnectionKey);

/// <summary>objects.json: <c>{ "objects": [ { "id": "crate", "sprite": "crate", "solid": true } ] }</c>.</summary>
public sealed class ObjectsDocument
{
    public List<ObjectDefinition> Objects { get; set; } = [];
}

public sealed class ObjectDefinition
{
    public string Id { get; set; } = "";
    /// <summary>Sprite id; the object id when unset.</summary>
    public string? Sprite { get; set; }
    /// <summary>Whether plain instances of this type collide.</summary>
    public bool Solid { get; set; }
    public float? Scale { get; set; }
}

/// <summary>rooms.json: <c>{ "rooms": [ { "name": "main", "instances": [ { "id": "crate-1", "object": "crate", "x": 64, "y": 64 } ] } ] }</c>.</summary>
public sealed class RoomsDocument
{
    public List<RoomDefinition> Rooms { get; set; } = [];
}

public sealed class RoomDefinition
{
    public string Name { get; set; } = "";
    public List<InstancePlacement> Instances { get; set; } = [];
}

/// <summary>One placed instance; <see cref="Id"/> is its stable scene instance id.</summary>
public sealed class InstancePlacement
{
    public string? Id { get; set; }
    public string Object { get; set; } = "";
    public float X { get; set; }
    public float Y { get; set; }
    public string? Sprite { get; set; }
    public float? ScaleX { get; set; }
    public float? ScaleY { get; set; }
    public int? Depth { get; set; }
}

public static class SceneProtocol
{
    /// <summary>Per-axis scale: the placement's own, else the object type's, else 1; never zero or below.</summary>
    public static (float X, float Y) ResolveScale(InstancePlacement placement, ObjectDefinition definition)
    {
        var fallback = definition.Scale is > 0f ? definition.Scale.Value : 1f;
        return (placement.ScaleX is > 0f ? placement.ScaleX.Value : fallback,
            placement.ScaleY is > 0f ? placement.ScaleY.Value : fallback);
    }
}

/// <summary>A square chunk of tile cells; cell coordinates are local to the chunk.</summary>
public sealed class TileChunkDefinition
{
    public int X { get; set; }
    public int Y { get; set; }
    public List<TileCellDefinition> Cells { get; set; } = [];
}

public sealed class TileCellDefinition
{
    public int X { get; set; }
    public int Y { get; set; }
    /// <summary>Tile index in the tileset; negative is empty.</summary>
    public int Tile { get; set; }
}
