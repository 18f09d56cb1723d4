/*
 * Records for room seats and state, player move and attack input, and skill casts; each IsValid
 * property checks the ranges and finiteness of its own fields.
 */
using System;
using System.Linq;
using TheChallenger.Contracts;

namespace TheChallenger.Net;

public sealed record RoomSeat(int Id, string Name, string ClassId, bool Ready);

public sealed record RoomState(int LevelNumber, bool Started, RoomSeat[] Seats, float DifficultyPercent = 0f)
{
    /// <summary>
    /// Seats may be empty; each needs an id from 1 to 4 unique across seats, a nonblank name of at
    /// most 24 characters without control characters, and a class PlayableClasses.Canonical
    /// recognises.
    /// </summary>
    public bool IsValid =>
        LevelNumber is >= 1 and <= 10 &&
        float.IsFinite(DifficultyPercent) &&
        DifficultyPercent is >= 0f and <= 100f &&
        Seats is { Length: <= 4 } &&
        Seats.All(s => s is { Id: >= 1 and <= 4 } && !string.IsNullOrWhiteSpace(s.Name) && s.Name.Length <= 24 &&
            !s.Name.Any(char.IsControl) && PlayableClasses.Canonical(s.ClassId) is not null) &&
        Seats.Select(s => s.Id).Distinct().Count() == Seats.Length;
}

public sealed record ChallengerInput(float MoveX, float MoveZ, int Flags, float AttackX, float AttackZ)
{
    /// <summary>
    /// Flags may use only bits 0 to 2, so 5 passes but 8 fails.
    /// </summary>
    public bool IsValid =>
        float.IsFinite(MoveX) && float.IsFinite(MoveZ) && float.IsFinite(AttackX) && float.IsFinite(AttackZ) &&
        Math.Abs(MoveX) <= 1f && Math.Abs(MoveZ) <= 1f &&
        Math.Abs(AttackX) <= 1f && Math.Abs(AttackZ) <= 1f &&
        (Flags & ~7) == 0;
}

public sealed record CastSkill(int Slot, float X, float Z)
{
    /// <summary>
    /// X and Z only need to be finite, not bounded.
    /// </summary>
    public bool IsValid => Slot is >= 0 and < 5 && float.IsFinite(X) && float.IsFinite(Z);
}
