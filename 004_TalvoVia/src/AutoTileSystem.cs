using SFML.System;

namespace TalvoVia;

/// <summary>
/// Picks each auto-tile instance's atlas tile from its four side neighbours: tile index = its
/// <see cref="TileConnections"/> mask, counting neighbours with the same connection key one tile
/// step away (within the tolerance).
/// </summary>
internal static class AutoTileSystem
{
    /// <summary>Resolves every auto-tile that is not disabled.</summary>
    public static void Apply(IEnumerable<GameObject> instances) => Resolve(instances, dynamicOnly: false);

    /// <summary>Resolves the auto-tiles in <see cref="AutoTileUpdateMode.Dynamic"/> mode.</summary>
    public static void ApplyDynamic(IEnumerable<GameObject> instances) => Resolve(instances, dynamicOnly: true);

    /// <summary>A hash of the live auto-tiles' keys and positions; it changes when one moves, joins or leaves.</summary>
    public static int DynamicTopologyHash(IEnumerable<GameObject> instances)
    {
        var hash = new HashCode();
        foreach (var instance in instances)
        {
            if (instance.AutoTile is { } tile && !instance.IsMarkedToBeDeleted)
            {
                hash.Add(tile.ConnectionKey);
                hash.Add(instance.Position.X);
                hash.Add(instance.Position.Y);
            }
        }

        return hash.ToHashCode();
    }

    /// <summary>Shows the atlas tile of a connection mask, placed by its top-left corner.</summary>
    internal static void Show(GameObject instance, TileConnections connections)
    {
        var tile = instance.AutoTile!;
        instance.Sprite.TextureRect = TileMapGeometry.TileSourceRect((int)connections, tile.Columns, tile.TileWidth, tile.TileHeight);
        instance.Sprite.Origin = new Vector2f(0f, 0f);
        instance.CollisionMask.Offset = new Vector2f(0f, 0f);
        instance.CollisionMask.Size = new Vector2f(tile.TileWidth * instance.Sprite.Scale.X, tile.TileHeight * instance.Sprite.Scale.Y);
    }

    internal static TileConnections ConnectionsOf(GameObject instance, IReadOnlyList<GameObject> tiles)
    {
        var tile = instance.AutoTile!;
        var connections = TileConnections.None;
        foreach (var other in tiles)
        {
            if (ReferenceEquals(other, instance) || !string.Equals(other.AutoTile!.ConnectionKey, tile.ConnectionKey, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var dx = other.Position.X - instance.Position.X;
            var dy = other.Position.Y - instance.Position.Y;
            var tolerance = Math.Max(0.5f, tile.Tolerance);
            var stepX = tile.TileWidth * instance.Sprite.Scale.X;
            var stepY = tile.TileHeight * instance.Sprite.Scale.Y;
            if (Math.Abs(dx) <= tolerance && Math.Abs(dy + stepY) <= tolerance) connections |= TileConnections.North;
            if (Math.Abs(dx) <= tolerance && Math.Abs(dy - stepY) <= tolerance) connections |= TileConnections.South;
            if (Math.Abs(dy) <= tolerance && Math.Abs(dx - stepX) <= tolerance) connections |= TileConnections.East;
            if (Math.Abs(dy) <= tolerance && Math.Abs(dx + stepX) <= tolerance) connections |= TileConnections.West;
        }

        return connections;
    }

    private static void Resolve(IEnumerable<GameObject> instances, bool dynamicOnly)
    {
        var tiles = instances.Where(instance => instance.AutoTile is not null && instance.Sprite is not null && !instance.IsMarkedToBeDeleted).ToList();
        foreach (var instance in tiles)
        {
            var mode = instance.AutoTile!.UpdateMode;
            if (mode != AutoTileUpdateMode.Disabled && (!dynamicOnly || mode == AutoTileUpdateMode.Dynamic))
            {
                Show(instance, ConnectionsOf(instance, tiles));
            }
        }
    }
}
