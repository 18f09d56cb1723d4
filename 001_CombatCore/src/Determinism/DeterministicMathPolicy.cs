namespace CombatCore.Determinism;

/// <summary>
/// Fixed-point policy for authoritative values: 1.0 is 1000 integer units (millimetres for
/// distances), rounded half away from zero. Non-finite or out-of-range input saturates.
/// </summary>
public static class DeterministicMathPolicy
{
    public const int UnitsPerOne = 1000;

    public static int ToAuthorityUnits(float value)
    {
        if (float.IsNaN(value))
            return 0;
        double scaled = Math.Round((double)value * UnitsPerOne, MidpointRounding.AwayFromZero);
        return (int)Math.Clamp(scaled, int.MinValue, int.MaxValue);
    }

    public static float FromAuthorityUnits(int units) => units / (float)UnitsPerOne;
}
