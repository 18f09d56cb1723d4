namespace TalvoVia;

/// <summary>Tile id plus collision flags.</summary>
public readonly record struct TileValue(int Tile, uint CollisionFlags = default);
