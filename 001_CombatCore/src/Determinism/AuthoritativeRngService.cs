/*
 * Derives reproducible random streams: the fixed base seed is folded in turn with a stream tag,
 * the tick and three optional scope values, and the final hash seeds a new
 * DeterministicRandomStream.
 */
#nullable enable

namespace CombatCore.Determinism;

public sealed class AuthoritativeRngService : IAuthoritativeRng
{
    private readonly ulong _baseSeed;

    public AuthoritativeRngService(ulong baseSeed)
    {
        _baseSeed = baseSeed;
    }

    public DeterministicRandomStream CreateScopedStream(uint streamTag, int tick, int scopeA = 0, int scopeB = 0, int scopeC = 0)
    {
	    return new DeterministicRandomStream(Mix(Mix(Mix(Mix(Mix(_baseSeed, streamTag), (uint)tick), (uint)scopeA), (uint)scopeB), (uint)scopeC));
    }

    static ulong Mix(ulong current, uint value)
    {
	    ulong mixed = current ^ value;
	    mixed ^= mixed >> 33;
	    mixed *= 0xff51afd7ed558ccdUL;
	    mixed ^= mixed >> 33;
	    mixed *= 0xc4ceb9fe1a85ec53UL;
	    mixed ^= mixed >> 33;
	    // Zero is replaced by a fixed nonzero constant.
	    return mixed == 0 ? 0x9e3779b97f4a7c15UL : mixed;
    }
}
