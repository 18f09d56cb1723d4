namespace TheChallenger.Match.Pilots;

/// <summary>One body a pilot perceives: itself, an ally or an enemy, on the ground plane.</summary>
public readonly record struct PilotUnit(int Id, float X, float Z, float Health, float MaxHealth)
{
    /// <summary>Remaining health in [0, 1]; a unit without a maximum reads as whole.</summary>
    public float HealthFraction => MaxHealth > 0f ? Health / MaxHealth : 1f;
}
