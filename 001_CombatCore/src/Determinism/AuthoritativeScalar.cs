/*
 * Holds a value as an integer count of authority units, converting from and to float through
 * DeterministicMathPolicy.
 */
#nullable enable

namespace CombatCore.Determinism;

public readonly record struct AuthoritativeScalar(int Units)
{
    public static AuthoritativeScalar FromFloat(float value)
    {
	    return new AuthoritativeScalar(DeterministicMathPolicy.ToAuthorityUnits(value));
    }

    public float ToSingle()
    {
	    return DeterministicMathPolicy.FromAuthorityUnits(Units);
    }
}
