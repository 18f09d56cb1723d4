namespace TheChallenger.Match;

/// <summary>
/// One active telegraph the client renders: <c>warn</c> ring -> <c>danger</c> ring
/// -> <c>exit</c> phase.
/// </summary>
/// <param name="Id">Authoritative telegraph id.</param>
/// <param name="Kind">The strike shape.</param>
/// <param name="X">The warn ring's world-X centre.</param>
/// <param name="Z">The warn ring's world-Z centre.</param>
/// <param name="ToX">The danger ring's world-X centre.</param>
/// <param name="ToZ">The danger ring's world-Z centre.</param>
/// <param name="RadiusMeters">Shared strike radius in metres.</param>
/// <param name="WarnedAtTick">Tick the warn phase began.</param>
/// <param name="LandsAtTick">Tick the danger phase began.</param>
/// <param name="EndsAtTick">Tick the exit phase ends.</param>
public readonly record struct ArenaTelegraph(
    int Id,
    string Kind,
    float X,
    float Z,
    float ToX,
    float ToZ,
    float RadiusMeters,
    int WarnedAtTick,
    int LandsAtTick,
    int EndsAtTick);
