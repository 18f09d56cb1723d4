using System.Numerics;

namespace TheChallenger.Match;

/// <summary>One hotbar button. <paramref name="Name"/> is the combat-state label the server
/// holds while that slot runs — it is what a member's causes and rules match on.</summary>
public readonly record struct HotbarSlot(int Slot, string Name)
{
    /// <summary>Hotbar buttons a seat has.</summary>
    public const int Count = 5;
}

/// <summary>One arena member's publicly visible state — enough to render and to perceive.</summary>
public readonly record struct ArenaUnit(
    int Id, bool IsPlayer, int TemplateId, float X, float Z, float Health, float MaxHealth,
    int AttackWindupTicks, int AttackRecoveryTicks)
{
    /// <summary>Remaining health as a fraction in [0, 1] — the brain's health perception input.</summary>
    public float HealthFraction => MaxHealth > 0f ? Health / MaxHealth : 1f;
}

/// <summary>One lineup seat's lifecycle as this match sees it.</summary>
public readonly record struct SeatStatus(int Id, bool Alive, bool Absent, int DiedAtTick);
