// Stand-in for the outside LufulusOnline simulation (attack phases and the attack component): written from its callers in 007/009.
namespace LufulusOnline.Simulation.Combat;

/// <summary>Where a swing is. Active is the strike window under the name the sound layer uses.</summary>
public enum AttackPhase : byte
{
    Idle = 0,
    AttackWindup = 1,
    StrikeWindup = 2,
    Strike = 3,
    Active = Strike,
    Recovery = 4,
}

/// <summary>A combatant's swing: timing in ticks and the phase it is in.</summary>
public struct AttackStateComponent
{
    public int WindupTicks;
    public int StrikeTicks;
    public int RecoveryTicks;
    public AttackPhase Phase;
    public int PhaseStartTick;
    public float DirX;
    public float DirZ;

    public static AttackStateComponent Default => new()
    {
        WindupTicks = 18,
        StrikeTicks = 4,
        RecoveryTicks = 16,
    };

    public readonly bool InProgress => Phase != AttackPhase.Idle;

    public readonly int TicksOf(AttackPhase phase) => phase switch
    {
        AttackPhase.AttackWindup or AttackPhase.StrikeWindup => WindupTicks,
        AttackPhase.Strike => StrikeTicks,
        AttackPhase.Recovery => RecoveryTicks,
        _ => 0,
    };

    public void Begin(int tick, float dirX, float dirZ)
    {
        Phase = AttackPhase.AttackWindup;
        PhaseStartTick = tick;
        DirX = dirX;
        DirZ = dirZ;
    }

    /// <summary>Moves to the next phase when the current one has run its ticks; true on entering the strike.</summary>
    public bool Advance(int tick)
    {
        if (Phase == AttackPhase.Idle || tick - PhaseStartTick < Math.Max(1, TicksOf(Phase)))
            return false;
        Phase = Phase switch
        {
            AttackPhase.AttackWindup or AttackPhase.StrikeWindup => AttackPhase.Strike,
            AttackPhase.Strike => AttackPhase.Recovery,
            _ => AttackPhase.Idle,
        };
        PhaseStartTick = tick;
        return Phase == AttackPhase.Strike;
    }

    public void Cancel(int tick)
    {
        Phase = AttackPhase.Idle;
        PhaseStartTick = tick;
    }
}
