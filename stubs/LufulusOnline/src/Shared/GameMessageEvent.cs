// Stand-in for the outside LufulusOnline simulation (its player message event): written from its callers in 009.
namespace LufulusOnline.Shared.Events;

/// <summary>A line of text the simulation addresses to one player (0 = everyone).</summary>
public readonly record struct GameMessageEvent(int TargetPlayerId, string Message);
