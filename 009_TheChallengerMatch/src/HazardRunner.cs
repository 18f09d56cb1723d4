using TheChallenger.Contracts;

namespace TheChallenger.Match;

/// <summary>Runs the level's deterministic environment hazards on the arena clock.
/// A periodic volley spawns hazards after a warning: a strike lands close to a player and hits everyone
/// in its radius, and a <see cref="HazardKinds.IsZone"/> hazard lands among the players and leaves a
/// damaging cell that pulses on a 25-tick clock. They are AoE <i>only</i> — nothing is
/// a ground line to dodge. Every live hazard is exposed as a telegraph until it ends.</summary>
public sealed class HazardRunner
{
    /// <summary>Zone pulse cadence — inside the elemental-status 20–30-tick band.</summary>
    public const int ZonePulseTicks = 25;

    /// <summary>The lightning stun.</summary>
    public const int LightningStunTicks = 50;

    /// <summary>How far a thrown hazard lands from its target — enough to be dodged.</summary>
    public const float StrikeScatterMeters = 2.5f;

    /// <summary>Frost slow (0.4 = 40%).</summary>
    public const float FrostSlowMagnitude = 0.4f;

    private readonly IArenaWorld _world;
    private readonly IReadOnlyList<LevelHazard> _hazards;
    private readonly ulong _seed;
    private readonly List<LiveHazard> _live = [];
    private readonly List<ArenaTelegraph> _telegraphs = [];
    private readonly List<ArenaUnit> _players = [];
    private readonly int[] _nextVolleyTick;
    private readonly int[] _volleys;
    private int _nextId = 1;

    public HazardRunner(LevelDefinition level, IArenaWorld world, ulong seed)
    {
        ArgumentNullException.ThrowIfNull(level);
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _hazards = level.Hazards;
        _seed = seed;
        _nextVolleyTick = new int[_hazards.Count];
        _volleys = new int[_hazards.Count];
    }

    /// <summary>The live telegraphs this match, for the snapshot.</summary>
    public IReadOnlyList<ArenaTelegraph> Telegraphs => _telegraphs;

    /// <summary>Hazards that have landed all match.</summary>
    public int LandedCount { get; private set; }

    /// <summary>Fires the instant a hazard lands: its telegraph, and how many it hit.</summary>
    public event Action<ArenaTelegraph, int>? Landed;

    /// <summary>Spawns due volleys, lands due hazards, pulses live zones, and retires spent ones.</summary>
    public void Update(int tick, int waveIndex, bool active)
    {
        if (active)
        {
            for (var i = 0; i < _hazards.Count; i++)
            {
                var hazard = _hazards[i];
                // FromWave is counted from 1 while waveIndex is counted from 0, so a hazard with
                // FromWave 1 runs from the first wave.
                if (waveIndex + 1 < hazard.FromWave) continue;
                // Clamped to at least one tick, so a zero or tiny EverySeconds still gives a
                // finite period and no volley on every tick.
                var everyTicks = Math.Max(1, MatchClock.SecondsToTicks(hazard.EverySeconds, _world.TickRate));
                // A zero slot means no volley scheduled yet, so the first volley comes half a
                // period after the hazard's wave starts. If a tick of 0 ever reached this line it
                // would leave the slot at zero and schedule again on the next call.
                if (_nextVolleyTick[i] == 0) _nextVolleyTick[i] = tick + Math.Max(1, everyTicks / 2);
                else if (tick >= _nextVolleyTick[i]) { Volley(i, tick); _nextVolleyTick[i] = tick + everyTicks; }
            }
        }

        foreach (var hazard in _live)
        {
            // Landing and pulsing are exclusive within one tick, so a zone's landing tick counts
            // as its first pulse and is not pulsed twice.
            if (!hazard.Landed && tick >= hazard.LandsAt)
            {
                hazard.Landed = true;
                LandedCount++;
                var hit = Land(hazard);
                Landed?.Invoke(ToTelegraph(hazard), hit);
            }
            else if (hazard.Landed && HazardKinds.IsZone(hazard.Definition.Kind)
                     && tick < hazard.EndsAt && (tick - hazard.LandsAt) % ZonePulseTicks == 0)
            {
                Pulse(hazard);
            }
        }

        // Removed only after landing, so a strike with zero duration still lands once before it is
        // retired on the same tick.
        _live.RemoveAll(hazard => hazard.Landed && tick >= hazard.EndsAt);

        // Rebuilt after removal, so the snapshot never shows a hazard that has already ended.
        _telegraphs.Clear();
        foreach (var hazard in _live) _telegraphs.Add(ToTelegraph(hazard));
    }

    private void Volley(int index, int tick)
    {
        var hazard = _hazards[index];
        // The per-hazard volley count feeds the hash, so each volley places differently while a
        // given seed repeats the same placements.
        var volley = _volleys[index]++;
        var warnTicks = MatchClock.SecondsToTicks(hazard.WarnSeconds, _world.TickRate);
        var zoneTicks = HazardKinds.IsZone(hazard.Kind)
            ? MatchClock.SecondsToTicks(hazard.DurationSeconds, _world.TickRate) : 0;

        // The player list is refreshed once per volley and shared by every hazard in it, so all of
        // them aim at the same set of live players.
        _players.Clear();
        foreach (var player in _world.LiveUnits())
            if (player.IsPlayer) _players.Add(player);
        for (var n = 0; n < hazard.Count; n++)
        {
            // The hash mixes the seed, hazard index, volley number and hazard number within the
            // volley, so placement does not depend on call order or on other hazards.
            var hash = DeterministicHash.Of(_seed, 0x4A2A, index, volley, n);
            var (x, z) = Place(hazard, hash);
            (x, z) = _world.Arena.Clamp(x, z, 1.5f);
            _live.Add(new LiveHazard
            {
                Id = _nextId++, Definition = hazard, X = x, Z = z,
                WarnedAt = tick, LandsAt = tick + warnTicks, EndsAt = tick + warnTicks + zoneTicks
            });
        }
    }

    private (float X, float Z) Place(LevelHazard hazard, ulong hash)
    {
        var angle = DeterministicHash.Unit(DeterministicHash.Mix(hash)) * (2f * MathF.PI);
        if (!HazardKinds.IsZone(hazard.Kind) && _players.Count > 0)
        {
            // The target is picked by the raw hash while the angle and distance come from mixed
            // variants, so the three choices vary independently.
            var target = _players[(int)(hash % (ulong)_players.Count)];
            // Scatter is uniform in distance from 0 to 2.5 m, not uniform over area.
            var throwDistance = StrikeScatterMeters * DeterministicHash.Unit(DeterministicHash.Mix(hash ^ 0xABCDEFUL));
            return (target.X + MathF.Cos(angle) * throwDistance,
                    target.Z + MathF.Sin(angle) * throwDistance);
        }

        // A zone lands around the players' centre, or the arena's when no player is alive.
        var centerX = _world.Arena.CenterX;
        var centerZ = _world.Arena.CenterZ;
        if (_players.Count > 0)
        {
            centerX = 0f; centerZ = 0f;
            foreach (var player in _players) { centerX += player.X; centerZ += player.Z; }
            centerX /= _players.Count; centerZ /= _players.Count;
        }
        // Zones land 6 to 16 m from the centre, so a zone never lands on the centroid itself.
        var distance = 6f + 10f * DeterministicHash.Unit(DeterministicHash.Mix(hash ^ 0x123457UL));
        return (centerX + MathF.Cos(angle) * distance, centerZ + MathF.Sin(angle) * distance);
    }

    /// <summary>A strike hurts everyone standing in the blast, and lightning stuns them; a zone lands as its first pulse.</summary>
    private int Land(LiveHazard hazard)
    {
        var definition = hazard.Definition;
        // A zone's landing is its first pulse, and the count it returns is reported as hits.
        if (HazardKinds.IsZone(definition.Kind)) return Pulse(hazard);
        var hit = 0;
        // Every live unit is hit, not only players, even though only players were targeted.
        foreach (var unit in _world.LiveUnits())
        {
            if (!Within(unit, hazard.X, hazard.Z, definition.RadiusMeters)) continue;
            _world.Damage(unit.Id, definition.Damage);
            if (definition.Kind == "lightning")
                _world.ApplyStatus(unit.Id, UnitEffect.Stun, LightningStunTicks, 1f);
            hit++;
        }
        return hit;
    }

    /// <summary>A zone tick hurts and leaves its status under everyone standing in it.</summary>
    private int Pulse(LiveHazard hazard)
    {
        var definition = hazard.Definition;
        var hit = 0;
        foreach (var unit in _world.LiveUnits())
        {
            if (!Within(unit, hazard.X, hazard.Z, definition.RadiusMeters)) continue;
            // Thirty ticks outlasts the 25-tick pulse gap, so a unit staying inside keeps its
            // status without gaps.
            const int statusTicks = 30; // re-applied every pulse, refreshing rather than stacking
            switch (definition.Kind)
            {
                case "burningGround":
                    _world.ApplyStatus(unit.Id, UnitEffect.Burn, statusTicks, definition.Damage);
                    break;
                case "venomFissure":
                    _world.ApplyStatus(unit.Id, UnitEffect.Poison, statusTicks, definition.Damage);
                    break;
                case "frostPatch":
                    _world.ApplyStatus(unit.Id, UnitEffect.Slow, statusTicks, FrostSlowMagnitude);
                    _world.Damage(unit.Id, definition.Damage);
                    break;
            }
            // Counted even for a kind not listed above, which then applies no effect.
            hit++;
        }
        return hit;
    }

    private static bool Within(ArenaUnit unit, float x, float z, float radius)
    {
        var dx = unit.X - x;
        var dz = unit.Z - z;
        // Compares squared distances, so no square root is needed, and a unit exactly on the edge
        // counts as inside.
        return dx * dx + dz * dz <= radius * radius;
    }

    private static ArenaTelegraph ToTelegraph(LiveHazard hazard) => new(
        hazard.Id, hazard.Definition.Kind, hazard.X, hazard.Z, hazard.X, hazard.Z,
        hazard.Definition.RadiusMeters, hazard.WarnedAt, hazard.LandsAt, hazard.EndsAt);

    private sealed class LiveHazard
    {
        public required int Id { get; init; }
        public required LevelHazard Definition { get; init; }
        public required float X { get; init; }
        public required float Z { get; init; }
        public required int WarnedAt { get; init; }
        public required int LandsAt { get; init; }
        public required int EndsAt { get; init; }
        public bool Landed { get; set; }
    }
}
