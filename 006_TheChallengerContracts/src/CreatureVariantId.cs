using System;

namespace TheChallenger.Contracts;

/// <summary>
/// Encodes a spawned creature's identity into the int the server already sends in creature
/// snapshots: variantId = 10000 + ((wave * 4 + rank) * 3 + sizeBucket) * 100 + baseId.
/// Legacy ids (&lt; 10000) are not variants.
/// </summary>
public static class CreatureVariantId
{
    public const int Base = 10000;
    public const int MaxBaseId = 99;
    public const int WaveCount = 5;   // waves 0..4
    public const int RankCount = 4;   // normal, elite, boss, summoned (CreatureRank)
    public const int SizeBucketCount = 3;
    /// <summary>
    /// Highest code is Base + 59 * 100 + 99 = 15999, from 5 waves × 4 ranks × 3 sizes = 60 codes.
    /// </summary>
    public const int MaxId = 15999;

    public static int Encode(int baseId, int wave, CreatureRank rank, int sizeBucket)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(baseId, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(baseId, MaxBaseId);
        ArgumentOutOfRangeException.ThrowIfLessThan(wave, 0);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(wave, WaveCount);
        if ((int)rank is < 0 or >= RankCount)
            throw new ArgumentOutOfRangeException(nameof(rank), rank, "Unknown rank.");
        ArgumentOutOfRangeException.ThrowIfLessThan(sizeBucket, 0);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(sizeBucket, SizeBucketCount);

        // Example: wave 2, rank 1, size 2 gives (2*4+1)*3+2 = 29, so baseId 7 encodes to 12907.
        int encoded = ((wave * RankCount) + (int)rank) * SizeBucketCount + sizeBucket;
        // BaseId takes the last two digits, which is why it must stay in 1..99.
        return Base + encoded * 100 + baseId;
    }

    public static int Encode(CreatureVariant variant)
        => Encode(variant.BaseId, variant.Wave, variant.Rank, variant.SizeBucket);

    /// <summary>Decodes any variantId. Returns false for legacy (&lt; 10000) ids.</summary>
    public static bool TryDecode(int id, out CreatureVariant variant)
    {
        variant = default;
        if (id < Base || id > MaxId)
            return false;
        int raw = id - Base;
        int baseId = raw % 100;
        // A zero base id is never produced by Encode, so such ids are rejected.
        if (baseId == 0)
            return false;
        int encoded = raw / 100;
        int sizeBucket = encoded % SizeBucketCount;
        int waveRank = encoded / SizeBucketCount;
        // Decoding 12907: raw 2907, baseId 7, encoded 29, size 2, waveRank 9, wave 2, rank 1.
        variant = new CreatureVariant(baseId, waveRank / RankCount, (CreatureRank)(waveRank % RankCount), sizeBucket);
        return true;
    }

    public static bool IsVariant(int id) => TryDecode(id, out _);

    /// <summary>
    /// The definition id behind an encoded variant; a bare/legacy id is its own base.
    /// </summary>
    public static int BaseIdOf(int templateId) => TryDecode(templateId, out var v) ? v.BaseId : templateId;

    /// <summary>Rank of an id; bare/legacy ids are Normal.</summary>
    public static CreatureRank RankOf(int templateId) => TryDecode(templateId, out var v) ? v.Rank : CreatureRank.Normal;
}
