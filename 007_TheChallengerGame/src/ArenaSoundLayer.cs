/*
 * Polls the arena view each frame and plays one sound per state change: a new wave, the match
 * ending, the seated player dying, or that player's attack entering its active phase. Fields hold
 * the last seen state so each change sounds once; nothing is drawn.
 */
using CombatCore.Attacks;
using LufulusOnline.Simulation.Combat;
using LufulusOnline.Simulation.Snapshot;
using TalvoVia;
using TheChallenger.Match;

namespace TheChallenger.Game;

/// <summary>Semantic battle-feed sounds without interfering with the gameplay simulation.</summary>
public sealed class ArenaSoundLayer : GameObject
{
    private readonly IArenaView _view;
    private int _wave;
    private bool _finished;
    private bool _alive;
    private AttackPhase _attack;

    public ArenaSoundLayer(IArenaView view) : base("", false)
    {
        _view = view;
        // -1 differs from every valid wave index, so the first non-negative wave also plays its
        // cue.
        _wave = -1;
        // Starting alive means a player already dead in the first snapshot still triggers the
        // death sound.
        _alive = true;
    }

    public override void Loop()
    {
        var snapshot = _view.Snapshot;
        if (snapshot is null) return;

        if (_view.WaveIndex != _wave && _view.WaveIndex >= 0)
        {
            _wave = _view.WaveIndex;
            GameSounds.Play("wave", 22);
        }
        if (_view.IsFinished && !_finished)
        {
            _finished = true;
            GameSounds.Play(_view.Outcome == ArenaOutcome.Victory ? "victory" : "defeat", 40);
        }

        foreach (var player in snapshot.Players.Where(player => player.PlayerId == _view.SeatId))
        {
            if (_alive && !player.IsAlive) GameSounds.Play("death", 35);
            _alive = player.IsAlive;
            // Comparing with last frame's phase plays the sound on entry to Active, not on every
            // frame it lasts.
            if (player.CurrentAttackPhase == AttackPhase.Active && _attack != AttackPhase.Active)
                GameSounds.Play(player.WeaponStance == WeaponStance.Bow ? "bow" : "swing", 25);
            _attack = player.CurrentAttackPhase;
        }
    }

    public override void Draw()
    {
    }
}
