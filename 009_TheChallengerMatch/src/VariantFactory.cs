using CombatCore.Damage;
using LufulusOnline.Shared.GameData;
using TheChallenger.Contracts;

namespace TheChallenger.Match;

/// <summary>
/// Turns a level into a LevelPlan: one copy of each roster creature per distinct variant.
///
/// A variant is scaled by the arena rules' size buckets and rank and party multipliers,
/// so a clone is exactly the creature that fights.
/// </summary>
public static class VariantFactory
{
    /// <summary>
    /// Ticks per second used to turn an ability cadence in seconds into a cooldown in ticks; it
    /// also floors that cooldown at one second.
    /// </summary>
    private const int TickRate = 50;

    /// <summary>
    /// A roaming creature must not leash inside a 400 m arena, so the arena raises every clone's
    /// leash to at least this much. Combat range and solo soak are totals a content author owns;
    /// the leash is a physical property of the arena and is imposed here, in one place.
    /// </summary>
    public const float ArenaLeashMeters = 400f;

    /// <param name="baseLookup">the catalog's base definition for a numeric creature id.</param>
    public static LevelPlan Build(
        LevelDefinition level,
        ArenaConfig config,
        ContentCatalog content,
        int partySize,
        ulong seed,
        Func<int, CreatureDefinition?> baseLookup)
    {
        ArgumentNullException.ThrowIfNull(level);
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(baseLookup);
        ArgumentOutOfRangeException.ThrowIfLessThan(partySize, 1);

        // The roster order fixes each type's index t, which feeds the size-bucket hash, so
        // reordering the roster changes which bucket every spawn draws.
        IReadOnlyList<string> roster = level.RosterTypesInOrder(content.CreatureTypes);
        Dictionary<int, string> typeByBaseId = new();
        Dictionary<int, UnitEffect> elementByBaseId = new();
        Dictionary<int, CreatureDefinition> bases = new();

        foreach (string type in roster)
        {
            int id = level.Roster[type];
            // Fail at plan time rather than spawn nothing: a wave whose creatures never appear
            // would count as cleared at once.
            CreatureDefinition creature = baseLookup(id) ?? throw new InvalidOperationException(
                $"Level '{level.Id}' fields creature {id} for '{type}', which is not in GameData/Phase1/creatures.json. "
                + "An unknown id spawns nothing, so the wave would clear itself.");
            bases[id] = creature;
            typeByBaseId[id] = type;
            if (ElementOf(creature) is { } element) elementByBaseId[id] = element;
        }

        // Sorted by variant id, so the catalog handed to the plan has the same order for the same
        // level and seed.
        SortedDictionary<int, CreatureDefinition> clones = new();
        List<IReadOnlyList<PlannedSpawn>> waves = new(level.Waves.Count);

        PlannedSpawn Variant(string type, int wave, CreatureRank rank, int bucket) =>
            new(VariantIdFor(type, wave, rank, bucket), type, rank);

        // Each distinct (type, wave, rank, bucket) is cloned once; later spawns of the same
        // variant reuse the id.
        int VariantIdFor(string type, int wave, CreatureRank rank, int bucket)
        {
            int baseId = level.Roster[type];
            int variantId = CreatureVariantId.Encode(baseId, wave, rank, bucket);
            if (!clones.ContainsKey(variantId))
                clones[variantId] = MakeClone(bases[baseId], variantId, type, level, level.Waves[wave], rank, bucket, config, content, partySize);
            return variantId;
        }

        for (int w = 0; w < level.Waves.Count; w++)
        {
            LevelWave wave = level.Waves[w];
            List<PlannedSpawn> spawns = new(wave.TotalBodies);

            for (int t = 0; t < roster.Count; t++)
            {
                string type = roster[t];
                // The boss is never part of the normal mix; it is added once, below, only on waves
                // flagged Boss.
                if (type == "boss")
                    continue;

                int count = wave.Mix.GetValueOrDefault(type);
                for (int i = 0; i < count; i++)
                    spawns.Add(Variant(type, w, CreatureRank.Normal, Bucket(seed, w, t, i)));
            }

            for (int t = 0; t < roster.Count; t++)
            {
                string type = roster[t];
                int count = wave.Elites.GetValueOrDefault(type);
                for (int i = 0; i < count; i++)
                    spawns.Add(Variant(type, w, CreatureRank.Elite, Bucket(seed, w, t, 1000 + i)));
            }

            if (wave.Boss && level.Roster.ContainsKey("boss"))
                spawns.Add(Variant("boss", w, CreatureRank.Boss, 1));

            waves.Add(spawns);
        }

        // The minion the boss summons: the costliest non-boss type of the level.
        Dictionary<(string TypeKey, int Wave), int> summonVariants = new();
        // Ties on cost fall back to catalog order, so the choice does not depend on roster order.
        // Null when the roster holds only the boss.
        string? summon = roster
            .Where(key => key != "boss")
            .OrderByDescending(key => content.CreatureTypes.Find(key)?.Cost ?? 0f)
            .ThenBy(key => content.CreatureTypes.IndexOf(key))
            .FirstOrDefault();

        for (int w = 0; w < waves.Count; w++)
        {
            // Only types that actually spawn in this wave get a summon variant, one per type per
            // wave.
            foreach (string key in waves[w].Select(spawn => spawn.TypeKey).Distinct())
            {
                CreatureTypeDefinition? type = content.CreatureTypes.Find(key);
                if (type is null || !type.Abilities.Any(ability => ability.Kind == "packCall"))
                    continue;

                if (key == "boss")
                {
                    // The boss calls the level's summon.
                    if (summon is not null)
                        summonVariants[(key, w)] = VariantIdFor(summon, w, CreatureRank.Summoned, 2);
                }
                else
                {
                    // Any other pack caller summons its own kind.
                    summonVariants[(key, w)] = VariantIdFor(key, w, CreatureRank.Summoned, 0);
                }
            }
        }

        return new LevelPlan(level, content, config, partySize, seed, waves,
            new Catalog<CreatureDefinition>(clones.Values.ToArray()), typeByBaseId, summonVariants, elementByBaseId);
    }

    /// <summary>
    /// The element a variant deals, which is what a wave's build objective counts.
    /// </summary>
    static UnitEffect? ElementOf(CreatureDefinition creature)
    {
        // Damage types without a mapped effect yield null and are left out of the element map.
        return creature.DamageType switch
        {
            DamageType.Fire => UnitEffect.Burn,
            DamageType.Ice => UnitEffect.Slow,
            DamageType.Lightning => UnitEffect.Stun,
            DamageType.Poison => UnitEffect.Poison,
            _ => null,
        };
    }

    /// <summary>
    /// Yields a bucket index 0 to 2; the same seed, wave, type index and ordinal always give the
    /// same bucket.
    /// </summary>
    static int Bucket(ulong seed, int wave, int typeIndex, int ordinal) =>
        (int)(DeterministicHash.Of(seed, 0x5123, wave, typeIndex, ordinal) % 3);

    /// <summary>
    /// The rules are scaled here, at roster-generation time, and nowhere else,
    /// so damage, health, speed and radius derive from exactly one set of numbers.
    /// </summary>
    static CreatureDefinition MakeClone(
        CreatureDefinition source, int id, string type, LevelDefinition level, LevelWave wave,
        CreatureRank rank, int bucket, ArenaConfig config, ContentCatalog content, int partySize)
    {
        ArenaRules rules = content.Rules;
        SizeBucket size = rules.SizeBuckets[bucket];
        RankMultipliers rankMultipliers = rank switch
        {
            CreatureRank.Elite => rules.Elite,
            CreatureRank.Boss => rules.Boss,
            CreatureRank.Summoned => rules.Summoned,
            _ => new RankMultipliers(1f, 1f, 1f),
        };

        // Each slider is a config percent clamped to 0..100 and read as 0..1, so a creature is at
        // most doubled by one slider.
        float healthSlider = Fraction(config, type, "health");
        float damageSlider = Fraction(config, type, "damage");
        float speedSlider = Fraction(config, type, "speed");
        float abilityFrequency = Fraction(config, type, "ability");
        // Zero for a solo party, which leaves the party multipliers at exactly 1.
        int extraPlayers = partySize - 1;

        CreatureDefinition clone = DeepCopy(source);
        clone.Id = id;
        clone.MaxHealth = source.MaxHealth
            * level.CreatureHealthScale
            * (1f + healthSlider)
            * rankMultipliers.Health
            * size.Health
            * (1f + wave.HealthBonusPercent / 100f)
            * (1f + rules.PartyHealthPerExtraPlayer * extraPlayers); // a 3-player party gets harder enemies; 1-player keeps the content
        clone.AttackDamage = source.AttackDamage * level.CreatureDamageScale * (1f + damageSlider) * rankMultipliers.Damage * size.Damage * (1f + rules.PartyDamagePerExtraPlayer * extraPlayers);
        // Speed ignores rank and party size; only the slider and the size bucket change it.
        clone.MoveSpeed = source.MoveSpeed * (1f + speedSlider) * size.Speed;
        clone.CollisionRadiusFactor = source.CollisionRadiusFactor * rankMultipliers.Radius * size.Radius;
        // Clones never flee, so a wave cannot stall on a creature running from the fight.
        clone.Ai.FleeHealthRatio = 0f;
        clone.Ai.NeverFleeOverride = true;
        clone.Ai.LeashRange = MathF.Max(clone.Ai.LeashRange, ArenaLeashMeters);

        CreatureAbility? slam = content.CreatureTypes.Find(type)?.Abilities
            .FirstOrDefault(ability => ability.Kind == "groundSlam");
        if (slam is not null)
        {
            clone.Ai.SpecialAbility = "GroundSlam";
            // For example, a 10 s cadence at full ability frequency gives 10 * 50 * 0.6 = 300
            // ticks; it never drops below 50.
            clone.Ai.AbilityCooldownTicks = Math.Max(TickRate, (int)MathF.Round(slam.CadenceSeconds * TickRate * (1f - 0.4f * abilityFrequency)));
        }

        return clone;
    }

    static float Fraction(ArenaConfig config, string type, string trait) =>
        Math.Clamp(config.Percent(type, trait), 0, 100) / 100f;

    /// <summary>Through the same serialiser the library loads by,
    /// so a clone cannot carry anything the catalog could not.</summary>
    internal static CreatureDefinition DeepCopy(CreatureDefinition source)
    {
        // Serialising then deserialising gives a copy that shares no nested objects with the
        // source, so changing clone.Ai leaves the base untouched.
        string json = System.Text.Json.JsonSerializer.Serialize(source);
        return System.Text.Json.JsonSerializer.Deserialize<CreatureDefinition>(json)
            ?? throw new InvalidOperationException($"Creature {source.Id} did not survive a JSON round trip.");
    }
}
