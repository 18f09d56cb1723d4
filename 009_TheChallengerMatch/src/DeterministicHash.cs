/*
 * Derives repeatable pseudo-random values from a seed and up to four integers.
 */
namespace TheChallenger.Match;

internal static class DeterministicHash
{
    public static ulong Mix(ulong value)
    {
        value += 0x9E3779B97F4A7C15UL;
        value = (value ^ (value >> 30)) * 0xBF58476D1CE4E5B9UL;
        value = (value ^ (value >> 27)) * 0x94D049BB133111EBUL;
        return value ^ (value >> 31);
    }

    public static ulong Of(ulong seed, int a, int b = 0, int c = 0, int d = 0)
    {
        // Packs a with b and c with d into two 64-bit words, each int's raw bits in one half.
        var high = (ulong)(uint)a | ((ulong)(uint)b << 32);
        var low = (ulong)(uint)c | ((ulong)(uint)d << 32);
        return Mix(seed ^ Mix(high) ^ Mix(low + 0x632BE59BD9B4E019UL));
    }

    /// <summary>
    /// Keeps the top 24 bits and divides by 2^24, giving a value in [0, 1).
    /// </summary>
    public static float Unit(ulong hash) => (float)(hash >> 40) / 16_777_216f;
}
