namespace CombatCore.Determinism;

/// <summary>
/// Source of authoritative random streams: one independent stream per purpose (tag), tick and
/// scope, so the same seed and inputs replay the same numbers on every machine.
/// </summary>
public interface IAuthoritativeRng
{
    DeterministicRandomStream CreateScopedStream(uint streamTag, int tick, int scopeA = 0, int scopeB = 0, int scopeC = 0);
}

/// <summary>
/// xorshift64* generator: integer-only state, so a seed gives the same sequence on every platform.
/// A zero seed (which would stick at zero) is replaced by a fixed odd constant.
/// </summary>
public sealed class DeterministicRandomStream
{
    private ulong _state;

    public DeterministicRandomStream(ulong seed)
    {
        _state = seed == 0 ? 0x9e3779b97f4a7c15UL : seed;
    }

    public uint NextUInt()
    {
        _state ^= _state >> 12;
        _state ^= _state << 25;
        _state ^= _state >> 27;
        return (uint)((_state * 0x2545f4914f6cdd1dUL) >> 32);
    }

    /// <summary>Uniform in [0, 1): the top 24 bits over 2^24.</summary>
    public float NextFloat() => (NextUInt() >> 8) / 16_777_216f;
}
