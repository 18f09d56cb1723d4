// Stand-in for the outside LufulusOnline simulation (its input commands): written from its callers in 009.
namespace LufulusOnline.Simulation.Input;

/// <summary>A command the simulation applies on <see cref="Tick"/> (or the first step after it).</summary>
public interface ICommand
{
    int Tick { get; }
    int CommandId { get; }
}

/// <summary>The swing a melee command asks for.</summary>
public enum AttackStyleId : byte
{
    Slash = 0,
    Thrust = 1,
    Cleave = 2,
}

/// <summary>Sets a player's movement axes until the next move; Jump starts a jump from the ground.</summary>
public sealed record MoveCommand(int Tick, int PlayerId, float MoveX, float MoveZ, int CommandId,
    bool Run, bool Jump, bool CameraRelative) : ICommand;

/// <summary>Makes a player the given class; a loadout replaces the class's starting skills.</summary>
public sealed record SelectClassInputCommand(int Tick, int PlayerId, string ClassId, int CommandId,
    IReadOnlyList<int>? SkillLoadout) : ICommand;

/// <summary>Casts the skill in a hotbar slot (0..4) at a ground point.</summary>
public sealed record CastSkillInputCommand(int Tick, int PlayerId, int HotbarSlot, float TargetX, float TargetZ,
    int CommandId) : ICommand;

/// <summary>
/// Starts a weapon attack along a direction. CrossedLines lets the swing hit other players too;
/// the stride is ground carried into the windup (0, 0 = stand still).
/// </summary>
public sealed record MeleeAttackCommand(int Tick, int PlayerId, float DirectionX, float DirectionZ, int CommandId,
    AttackStyleId Style, bool CrossedLines, float StrideX, float StrideZ) : ICommand;

/// <summary>Brings a dead player back at full health where it fell.</summary>
public sealed record RespawnCommand(int Tick, int PlayerId, int CommandId) : ICommand;

/// <summary>Scales a creature's aggression (FactorQ8 / 256) and points it at a focus until ExpiresTick.</summary>
public sealed record SetAgentMoraleCommand(int Tick, int EntityId, ushort FactorQ8, int FocusEntityId, int ExpiresTick,
    int CommandId) : ICommand;

#pragma warning disable CS9113 // homeMapId: 009 passes it, and this stand-in keeps no home map.
/// <summary>Spawns a creature of a template on team 1 in an arena; each level above 1 adds 10 % health and
/// damage.</summary>
public sealed class SpawnCreatureCommand(int tick, int arenaIndex, int templateId, int level, float x, float z,
    int homeMapId, int commandId) : ICommand
{
    public int Tick => tick;
    public int ArenaIndex => arenaIndex;
    public int TemplateId => templateId;
    public int Level => level;
    public float X => x;
    public float Z => z;
    public int CommandId => commandId;
}
