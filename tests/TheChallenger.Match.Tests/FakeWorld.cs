/*
 * A test double for IArenaWorld: seats and creatures are placed by hand, and each order the match
 * code sends (spawn, damage, status, respawn, attack timing) is appended to a public list without
 * changing the world. Damage never lowers a unit's health, so tests remove units or call Kill to
 * make deaths happen. It also loads the shipped content once and builds level plans with a flat
 * base creature for every id.
 */
using LufulusOnline.Shared.GameData;
using TheChallenger.Contracts;
using TheChallenger.Match;

namespace TheChallenger.MatchSpecs;

/// <summary>An arena world the test owns: units and seats are set by hand, and every order is recorded.</summary>
internal sealed class FakeWorld : IArenaWorld
{
    public int TickRate => 50;
    public int CurrentTick { get; set; }
    public ArenaGeometry Arena { get; } = ArenaGeometry.Default;
    public int DefaultAttackWindupTicks => 20;
    public List<ArenaUnit> Units { get; } = [];
    public Dictionary<int, SeatStatus> SeatTable { get; } = [];
    public List<(int Template, float X, float Z)> Spawned { get; } = [];
    public List<(int Id, float Amount)> Damaged { get; } = [];
    public List<(int Id, UnitEffect Effect, int Ticks, float Magnitude)> Statuses { get; } = [];
    public List<int> Respawned { get; } = [];
    public List<(int Id, int Windup, int Recovery, float Factor)> Timings { get; } = [];
    /// <summary>
    /// Creature ids count up from 1000, above the seat ids the tests pass.
    /// </summary>
    private int _nextCreature = 1000;

    /// <summary>
    /// Returns a copy, so Units can change while a caller walks the result.
    /// </summary>
    public IReadOnlyList<ArenaUnit> LiveUnits() => Units.ToList();
    /// <summary>
    /// Sorted by id, so seat order does not depend on dictionary order.
    /// </summary>
    public IReadOnlyList<SeatStatus> Seats() => SeatTable.Values.OrderBy(seat => seat.Id).ToList();

    public ArenaUnit Seat(int id, float x = 0f, float z = 0f, float health = 100f)
    {
        var unit = new ArenaUnit(id, true, 0, x, z, health, 100f, 0, 0);
        Units.Add(unit);
        // A seat starts alive with -1 in its last field, and Kill writes the death tick there.
        SeatTable[id] = new SeatStatus(id, true, false, -1);
        return unit;
    }

    public ArenaUnit Creature(int template, float x = 0f, float z = 0f, float health = 100f, int windup = 20, int recovery = 10)
    {
        var unit = new ArenaUnit(_nextCreature++, false, template, x, z, health, 100f, windup, recovery);
        Units.Add(unit);
        return unit;
    }

    public void Kill(int id, int tick)
    {
        Units.RemoveAll(unit => unit.Id == id);
        // Only seats have a status row; killing a creature just removes its unit.
        if (SeatTable.ContainsKey(id)) SeatTable[id] = new SeatStatus(id, false, false, tick);
    }

    /// <summary>
    /// Also adds a live unit, so a spawn counts as an enemy on the field until a test removes it.
    /// </summary>
    public void SpawnCreature(int templateId, float x, float z, int tick) { Spawned.Add((templateId, x, z)); Creature(templateId, x, z); }
    public void Damage(int entityId, float amount) => Damaged.Add((entityId, amount));
    public void ApplyStatus(int entityId, UnitEffect effect, int durationTicks, float magnitude) => Statuses.Add((entityId, effect, durationTicks, magnitude));
    public void RespawnSeat(int seatId, int tick) => Respawned.Add(seatId);
    /// <summary>
    /// Ignored: seats stay where they were placed.
    /// </summary>
    public void RepositionSeat(int seatId, float x, float z) { }
    public void SetAttackTiming(int entityId, int windupTicks, int recoveryTicks, float cooldownFactor) => Timings.Add((entityId, windupTicks, recoveryTicks, cooldownFactor));

    /// <summary>The shipped content, loaded once.</summary>
    public static ContentCatalog Content { get; } = ContentLoader.Load().Catalog!;

    /// <summary>A base creature for any roster id, as creatures.json would hold it.</summary>
    public static CreatureDefinition Base(int id) => new() { Id = id, MaxHealth = 100f, AttackDamage = 10f, MoveSpeed = 3f };

    /// <summary>
    /// Every plan uses Base for each roster id, so variant stats scale from 100 health, 10 damage
    /// and a speed of 3.
    /// </summary>
    public static LevelPlan Plan(LevelDefinition level, ArenaConfig? config = null, int party = 1, ulong seed = 1)
        => VariantFactory.Build(level, config ?? ArenaConfig.ForLevel(level.Id), Content, party, seed, Base);
}
