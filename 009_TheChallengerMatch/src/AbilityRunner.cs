using TheChallenger.Contracts;
using TheChallenger.Match.Pilots;

namespace TheChallenger.Match;

/// <summary>
/// Runs the abilities each creature's content type lists (<see cref="AbilityKinds"/>) on the arena
/// clock, from the <see cref="CreatureAbility"/> fields: every <c>CadenceSeconds</c> (shortened by
/// the type's <c>ability</c> trait), strikes warned <c>WarnSeconds</c> ahead as telegraphs, damage
/// to the seats inside the radius when they land, buffs and summons through the world.
/// </summary>
public sealed class AbilityRunner
{
    /// <summary>How far a pounce or impale reaches for a seat.</summary>
    public const float StrikeReachMeters = 12f;
    /// <summary>How far each volley arrow lands from the seat it is aimed at.</summary>
    public const float VolleyScatterMeters = 2f;
    /// <summary>Telegraph ids start here, clear of the hazard runner's.</summary>
    public const int FirstTelegraphId = 1_000_001;

    private readonly LevelPlan _plan;
    private readonly IArenaWorld _world;
    private readonly Dictionary<(int Unit, int Ability), int> _readyAt = [];
    private readonly Dictionary<int, ArenaUnit> _alive = [];
    private readonly HashSet<int> _seen = [];
    private readonly List<Strike> _strikes = [];
    private readonly List<ArenaTelegraph> _telegraphs = [];
    private readonly List<ArenaUnit> _seats = [];
    private int _nextId = FirstTelegraphId;

    public AbilityRunner(LevelPlan plan, IArenaWorld world)
    {
        _plan = plan ?? throw new ArgumentNullException(nameof(plan));
        _world = world ?? throw new ArgumentNullException(nameof(world));
    }

    /// <summary>The warned strikes not yet landed, for pilots and the snapshot.</summary>
    public IReadOnlyList<ArenaTelegraph> Telegraphs => _telegraphs;

    /// <summary>Abilities fired this match.</summary>
    public int AbilitiesUsed { get; private set; }

    /// <summary>Fires due abilities while <paramref name="live"/>, lands due strikes, and retires landed ones.</summary>
    public void Update(int tick, bool live)
    {
        var units = _world.LiveUnits();
        _seats.Clear();
        foreach (var unit in units)
            if (unit.IsPlayer) _seats.Add(unit);

        _seen.Clear();
        foreach (var unit in units)
        {
            if (unit.IsPlayer) continue;
            _seen.Add(unit.Id);
            _alive[unit.Id] = unit;
            if (live) FireDue(unit, tick, units);
        }

        // A creature gone from the live units since the last update has died: its death burst is
        // warned where it fell, also when its death ended the wave.
        foreach (var (id, last) in _alive.ToArray())
        {
            if (_seen.Contains(id)) continue;
            _alive.Remove(id);
            var abilities = AbilitiesOf(last.TemplateId, out _);
            for (var i = 0; i < abilities.Count; i++)
            {
                _readyAt.Remove((id, i));
                if (abilities[i].Kind != AbilityKinds.DeathBurst) continue;
                Warn(abilities[i], last, tick, last.X, last.Z, last.X, last.Z);
                AbilitiesUsed++;
            }
        }

        foreach (var strike in _strikes)
        {
            if (strike.Landed || tick < strike.Telegraph.LandsAtTick) continue;
            strike.Landed = true;
            Land(strike);
        }
        _strikes.RemoveAll(strike => strike.Landed);
        _telegraphs.Clear();
        foreach (var strike in _strikes) _telegraphs.Add(strike.Telegraph);
    }

    private void FireDue(ArenaUnit unit, int tick, IReadOnlyList<ArenaUnit> units)
    {
        var abilities = AbilitiesOf(unit.TemplateId, out var type);
        for (var i = 0; i < abilities.Count; i++)
        {
            var ability = abilities[i];
            if (ability.Kind == AbilityKinds.DeathBurst) continue;
            var cadence = CadenceTicks(ability, type!);
            var key = (unit.Id, i);
            if (!_readyAt.TryGetValue(key, out var readyAt))
            {
                // First sight: the first use comes half to one cadence later, spread by the seed so
                // a pack does not act in unison.
                var spread = DeterministicHash.Unit(DeterministicHash.Of(_plan.Seed, 0xAB17, unit.Id, i));
                _readyAt[key] = tick + (int)(cadence * (0.5f + 0.5f * spread));
                continue;
            }
            if (tick < readyAt || !TryFire(ability, type!, unit, tick, units)) continue;
            _readyAt[key] = tick + cadence;
            AbilitiesUsed++;
        }
    }

    private bool TryFire(CreatureAbility ability, string type, ArenaUnit self, int tick, IReadOnlyList<ArenaUnit> units)
    {
        var durationTicks = Math.Max(1, MatchClock.SecondsToTicks(ability.DurationSeconds, _world.TickRate));
        switch (ability.Kind)
        {
            case AbilityKinds.WarCry:
                foreach (var ally in units)
                    if (!ally.IsPlayer && Within(ally.X, ally.Z, self.X, self.Z, ability.RadiusMeters))
                        _world.ApplyStatus(ally.Id, UnitEffect.DamageBoost, durationTicks, ability.Magnitude);
                return true;
            case AbilityKinds.StoneSkin:
                if (self.HealthFraction > ability.TriggerHealthRatio) return false;
                _world.ApplyStatus(self.Id, UnitEffect.DamageReduction, durationTicks, ability.Magnitude);
                return true;
            case AbilityKinds.PackCall:
                var summon = CreatureVariantId.TryDecode(self.TemplateId, out var variant) && variant.Rank != CreatureRank.Summoned
                    ? _plan.SummonVariant(type, variant.Wave) : 0;
                // A pack is Count strong per caller: summons still standing count against it.
                var room = Math.Min(_plan.Content.Rules.LiveCreatureCap - units.Count(unit => !unit.IsPlayer),
                    ability.Count * units.Count(unit => unit.TemplateId == self.TemplateId) - units.Count(unit => unit.TemplateId == summon));
                if (summon == 0 || room <= 0) return false;
                for (var n = 0; n < Math.Min(ability.Count, room); n++)
                {
                    var angle = MathF.Tau * (n + 0.5f) / Math.Max(1, ability.Count);
                    var (x, z) = _world.Arena.Clamp(self.X + MathF.Cos(angle) * 2f, self.Z + MathF.Sin(angle) * 2f, 1.5f);
                    _world.SpawnCreature(summon, x, z, tick);
                }
                return true;
            case AbilityKinds.GroundSlam:
                if (NearestSeat(self, ability.RadiusMeters + 1f) is null) return false;
                Warn(ability, self, tick, self.X, self.Z, self.X, self.Z);
                return true;
            case AbilityKinds.Pounce:
                if (NearestSeat(self, StrikeReachMeters) is not { } prey) return false;
                Warn(ability, self, tick, self.X, self.Z, prey.X, prey.Z);
                return true;
            case AbilityKinds.Impale:
                if (NearestSeat(self, StrikeReachMeters) is not { } mark) return false;
                Warn(ability, self, tick, self.X, self.Z, mark.X, mark.Z);
                return true;
            case AbilityKinds.Volley:
                if (_seats.Count == 0) return false;
                for (var n = 0; n < Math.Max(1, ability.Count); n++)
                {
                    var hash = DeterministicHash.Of(_plan.Seed, 0x7011, self.Id, tick, n);
                    var target = _seats[n % _seats.Count];
                    var angle = DeterministicHash.Unit(hash) * MathF.Tau;
                    var throwDistance = VolleyScatterMeters * DeterministicHash.Unit(DeterministicHash.Mix(hash));
                    var (x, z) = _world.Arena.Clamp(target.X + MathF.Cos(angle) * throwDistance, target.Z + MathF.Sin(angle) * throwDistance, 0f);
                    Warn(ability, self, tick, x, z, x, z);
                }
                return true;
            default:
                return false;
        }
    }

    /// <summary>Publishes a warned strike: a circle at (toX, toZ) for a pounce, slam, volley or
    /// burst, the line from (x, z) to it for an impale.</summary>
    private void Warn(CreatureAbility ability, ArenaUnit source, int tick, float x, float z, float toX, float toZ)
    {
        var lands = tick + Math.Max(1, MatchClock.SecondsToTicks(ability.WarnSeconds, _world.TickRate));
        var line = ability.Kind == AbilityKinds.Impale;
        var telegraph = new ArenaTelegraph(_nextId++, ability.Kind, line ? x : toX, line ? z : toZ, toX, toZ,
            ability.RadiusMeters, tick, lands, lands);
        _strikes.Add(new Strike(telegraph, StrikeDamage(ability, source.TemplateId)));
    }

    private void Land(Strike strike)
    {
        foreach (var seat in _world.LiveUnits())
            if (seat.IsPlayer && PilotHazardAvoidance.Contains(strike.Telegraph, seat.X, seat.Z))
                _world.Damage(seat.Id, strike.Damage);
    }

    /// <summary>The content damage, taken through the level's damage scale and the type's damage trait.</summary>
    private float StrikeDamage(CreatureAbility ability, int templateId)
    {
        var type = _plan.TypeOf(templateId);
        var trait = type is null ? 0f : _plan.TraitFraction(type, TraitCatalog.Damage);
        return ability.Damage * _plan.Level.CreatureDamageScale * (1f + trait);
    }

    /// <summary>The cadence in ticks, up to 40 % shorter at a full <c>ability</c> trait, never under a second.</summary>
    private int CadenceTicks(CreatureAbility ability, string type)
        => Math.Max(_world.TickRate, (int)MathF.Round(ability.CadenceSeconds * _world.TickRate
                                                       * (1f - 0.4f * _plan.TraitFraction(type, TraitCatalog.Ability))));

    private IReadOnlyList<CreatureAbility> AbilitiesOf(int templateId, out string? type)
    {
        type = _plan.TypeOf(templateId);
        return type is null
            ? Array.Empty<CreatureAbility>()
            : _plan.Content.CreatureTypes.Find(type)?.Abilities ?? Array.Empty<CreatureAbility>();
    }

    private ArenaUnit? NearestSeat(ArenaUnit from, float reach)
    {
        ArenaUnit? best = null;
        var bestDistance = reach * reach;
        foreach (var seat in _seats)
        {
            var distance = (seat.X - from.X) * (seat.X - from.X) + (seat.Z - from.Z) * (seat.Z - from.Z);
            if (distance > bestDistance) continue;
            best = seat;
            bestDistance = distance;
        }
        return best;
    }

    private static bool Within(float x, float z, float cx, float cz, float radius)
        => (x - cx) * (x - cx) + (z - cz) * (z - cz) <= radius * radius;

    private sealed class Strike(ArenaTelegraph telegraph, float damage)
    {
        public ArenaTelegraph Telegraph { get; } = telegraph;
        public float Damage { get; } = damage;
        public bool Landed { get; set; }
    }
}
