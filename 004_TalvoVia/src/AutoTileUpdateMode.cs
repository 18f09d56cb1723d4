namespace TalvoVia;

/// <summary>
/// OnRoomLoad and Dynamic take the same refresh path; they differ only in intended use.
/// </summary>
public enum AutoTileUpdateMode
{
    /// <summary>Tile meshes are authored once and never switch automatically.</summary>
    Disabled,
    /// <summary>Refresh loaded tile slots when their room becomes active.</summary>
    OnRoomLoad,
    /// <summary>Same refresh path; use this only for procedural room generation.</summary>
    Dynamic
}
