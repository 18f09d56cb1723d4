/*
 * Logs combat events for one arena session to a text writer. The constructor subscribes to damage,
 * feedback, pilot-intent and tick events, and each handler writes a single line. Damage is also
 * summed per source type and seat. Dispose must be called to detach the handlers, and it is what
 * writes those per-seat totals.
 */
using System.Globalization;
using LufulusOnline.Simulation.Snapshot;
using TheChallenger.Match;
using TheChallenger.Match.Pilots;

namespace TheChallenger.Host;

/// <summary>
/// Writes combat traces for one arena session: damage to seats, pilot casts and
/// intents, attack commits, and per-seat damage totals on dispose.
/// </summary>
public sealed class CombatDiagnostics : IDisposable
{
    private readonly ArenaSession _session;
    private readonly TextWriter _output;
    private readonly Dictionary<int, PilotIntent> _intents = [];
    private readonly Dictionary<int, int> _commits = [];
    /// <summary>
    /// Keyed by source type name and target seat id, the value is the running damage sum.
    /// </summary>
    private readonly Dictionary<(string Source, int Target), float> _damage = [];

    public CombatDiagnostics(ArenaSession session, TextWriter output)
    {
        _session = session;
        _output = output;
        session.Simulation.DamageDealt += OnDamage;
        session.Simulation.PlayerFeedback += OnFeedback;
        session.Pilots.IntentDecided += OnIntent;
        session.TickCompleted += OnTick;
    }

    private void OnFeedback(int seat, string message) =>
        _output.WriteLine($"FEEDBACK tick={_session.CurrentTick} seat={seat} {message}");

    private void OnDamage(int target, int source, float amount, bool critical)
    {
        // Damage to anything that is not a seat is ignored.
        if (!_session.World.SeatList.Any(seat => seat.Id == target)) return;
        var agent = _session.Simulation.LastSnapshot?.Agents.FirstOrDefault(candidate => candidate.EntityId == source);
        // The source is looked up in the previous snapshot's agents. A source of 0, or one that is
        // not found, is recorded as environment-or-status, and a template with no type as unknown.
        var type = agent is { } found && found.EntityId == source && source != 0
            ? _session.Plan.TypeOf(found.CreatureTemplateId) ?? "unknown"
            : "environment-or-status";
        var key = (type, target);
        _damage[key] = _damage.GetValueOrDefault(key) + amount;
        _output.WriteLine(FormattableString.Invariant(
            $"DAMAGE tick={_session.CurrentTick} source={source} type={type} seat={target} amount={amount:0.0} critical={critical}"));
    }

    private void OnIntent(int seat, PilotView view, PilotIntent intent)
    {
        _intents[seat] = intent;
        if (intent.CastSlot >= 0)
            _output.WriteLine(FormattableString.Invariant(
                $"CAST-REQUEST tick={view.Tick} seat={seat} slot={intent.CastSlot} target=({intent.CastX:0.0},{intent.CastZ:0.0}) run={intent.Run}"));
    }

    private void OnTick(int tick, long elapsed)
    {
        if (_session.Simulation.LastSnapshot is not { } snapshot) return;
        foreach (var player in snapshot.Players)
        {
            // A commit is logged only when a player's commit tick rises above the last one
            // recorded; players never seen before compare against 0.
            if (player.LastAttackCommitTick > _commits.GetValueOrDefault(player.PlayerId))
            {
                _commits[player.PlayerId] = player.LastAttackCommitTick;
                _output.WriteLine($"ATTACK-COMMIT tick={tick} seat={player.PlayerId} preset={player.ActiveAttackPreset} stance={player.WeaponStance}");
            }
            // Every 250 ticks, the last intent decided for each player is written, if that player
            // has one.
            if (tick % 250 == 0 && _intents.TryGetValue(player.PlayerId, out var intent))
                _output.WriteLine(FormattableString.Invariant(
                    $"PILOT tick={tick} seat={player.PlayerId} move=({intent.MoveX:0.00},{intent.MoveZ:0.00}) run={intent.Run} attack={intent.Attack} phase={player.CurrentAttackPhase}"));
        }
    }

    public void Dispose()
    {
        _session.Simulation.DamageDealt -= OnDamage;
        _session.Simulation.PlayerFeedback -= OnFeedback;
        _session.Pilots.IntentDecided -= OnIntent;
        _session.TickCompleted -= OnTick;
        // Totals are written in order of seat, then source type compared ordinally.
        foreach (var ((source, target), total) in _damage.OrderBy(pair => pair.Key.Target).ThenBy(pair => pair.Key.Source, StringComparer.Ordinal))
            _output.WriteLine($"DAMAGE-TOTAL seat={target} type={source} amount={total.ToString("0.0", CultureInfo.InvariantCulture)}");
    }
}
