/*
 * Pushes scaled attack timings onto live non-player units whose template maps to a plan type.
 * Update records each unit's first-seen windup and recovery as a baseline with a fixed scaled
 * target, then asks the world to apply that target until the windup matches, spacing retries by
 * RequestCooldownTicks.
 */
namespace TheChallenger.Match;

public sealed class AttackTimingApplier
{
    public const int RequestCooldownTicks = 5;

    private readonly LevelPlan _plan;
    private readonly IArenaWorld _world;
    private readonly Dictionary<int, Timing> _spawnTiming = new();
    private readonly Dictionary<int, Timing> _target = new();
    private readonly Dictionary<int, int> _requestedAt = new();

    public AttackTimingApplier(LevelPlan plan, IArenaWorld world)
    {
        _plan = plan ?? throw new ArgumentNullException(nameof(plan));
        _world = world ?? throw new ArgumentNullException(nameof(world));
    }

    public int Requests { get; private set; }

    public void Update(int tick)
    {
        foreach (var unit in _world.LiveUnits())
        {
            if (unit.IsPlayer)
            {
                continue;
            }

            var typeId = _plan.TypeOf(unit.TemplateId);
            if (typeId is null)
            {
                continue;
            }

            var factor = _plan.AttackTimingFactor(typeId);
            if (!_spawnTiming.TryGetValue(unit.Id, out var baseline))
            {
                baseline = new Timing(unit.AttackWindupTicks, unit.AttackRecoveryTicks);
                _spawnTiming[unit.Id] = baseline;
                _target[unit.Id] = new Timing(Scale(baseline.Windup, factor), Scale(baseline.Recovery, factor));
            }

            var target = _target[unit.Id];
            // Skips when scaling changes nothing, the target already holds, windup was set to
            // something other than baseline or the world default, or a request went out under five
            // ticks ago: one made at tick 10 blocks ticks 11 to 14.
            if (target == baseline
                || unit.AttackWindupTicks == target.Windup
                || (unit.AttackWindupTicks != baseline.Windup && unit.AttackWindupTicks != _world.DefaultAttackWindupTicks)
                || (_requestedAt.TryGetValue(unit.Id, out var requestedAt) && tick - requestedAt < RequestCooldownTicks))
            {
                continue;
            }

            _world.SetAttackTiming(unit.Id, target.Windup, target.Recovery, factor);
            _requestedAt[unit.Id] = tick;
            Requests++;
        }
    }

    /// <summary>
    /// Rounds half to even and floors at 1: 7 ticks at factor 1.5 give 10, and factor 0 gives 1.
    /// </summary>
    private static int Scale(int ticks, float factor) => Math.Max(1, (int)MathF.Round(ticks * factor));

    private readonly record struct Timing(int Windup, int Recovery);
}
