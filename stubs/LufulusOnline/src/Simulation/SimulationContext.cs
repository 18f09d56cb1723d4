// Stand-in for the outside LufulusOnline simulation (its world state container): written from its callers in 009.
using LufulusOnline.Shared.GameData;
using LufulusOnline.Shared.Navigation;
using LufulusOnline.Simulation.Core;
using LufulusOnline.Simulation.World;

namespace LufulusOnline.Simulation;

/// <summary>Everything one simulation holds: content, arenas, players, agents, shots and casts.</summary>
public sealed class SimulationContext
{
    /// <summary>Agent ids start here, clear of every seat id (1..4, 101..104).</summary>
    public const int FirstAgentId = 1000;

    private readonly List<PlayerEntity> _players = [];
    private readonly List<AgentEntity> _agents = [];
    private readonly Dictionary<int, NavigationGrid> _grids = [];

    internal SimulationContext(GameDataCatalog gameData, MultiArenaLayout? layout)
    {
        GameData = gameData;
        MultiArena = layout;
    }

    public GameDataCatalog GameData { get; }
    public MultiArenaLayout? MultiArena { get; }
    public int CurrentTick { get; internal set; }

    internal List<ProjectileEntity> Projectiles { get; } = [];
    internal List<SkillCastEntity> Casts { get; } = [];
    internal int NextAgentId { get; set; } = FirstAgentId;
    internal int NextProjectileId { get; set; } = 1;
    internal int NextCastId { get; set; } = 1;

    /// <summary>Players in id order.</summary>
    public IReadOnlyList<PlayerEntity> GetAllPlayers() => _players;

    /// <summary>Agents in spawn order, the dead ones included until they are cleared away.</summary>
    public IReadOnlyList<AgentEntity> GetAllAgents() => _agents;

    public PlayerEntity? GetPlayerIfExists(int playerId)
    {
        foreach (var player in _players)
        {
            if (player.PlayerId == playerId)
                return player;
        }
        return null;
    }

    public AgentEntity? GetAgentIfExists(int entityId)
    {
        foreach (var agent in _agents)
        {
            if (agent.EntityId == entityId)
                return agent;
        }
        return null;
    }

    public bool RemoveAgent(int entityId) => _agents.RemoveAll(agent => agent.EntityId == entityId) > 0;

    /// <summary>The arena's walkability grid (1 m cells, 0.5 m bodies), built once per arena; null without a layout.</summary>
    public NavigationGrid? GetGridForArena(int arenaIndex)
    {
        var arena = ArenaOf(arenaIndex);
        if (arena == null)
            return null;
        if (!_grids.TryGetValue(arena.Index, out var grid))
            _grids[arena.Index] = grid = new NavigationGrid(1f, arena, 0.5f, arena.Center);
        return grid;
    }

    internal ArenaLayout? ArenaOf(int arenaIndex)
        => MultiArena == null ? null : MultiArena.Arenas[Math.Clamp(arenaIndex, 0, MultiArena.Arenas.Length - 1)];

    internal CombatEntity? Find(int id)
        => (CombatEntity?)GetPlayerIfExists(id) ?? GetAgentIfExists(id);

    internal void AddPlayer(PlayerEntity player)
    {
        var at = 0;
        while (at < _players.Count && _players[at].PlayerId < player.PlayerId)
            at++;
        _players.Insert(at, player);
    }

    internal void AddAgent(AgentEntity agent) => _agents.Add(agent);

    /// <summary>Living entities of both sides in one arena, players first.</summary>
    internal IEnumerable<CombatEntity> LivingIn(int arenaIndex)
    {
        foreach (var player in _players)
        {
            if (player.IsAlive && player.ArenaIndex == arenaIndex)
                yield return player;
        }
        foreach (var agent in _agents)
        {
            if (agent.IsAlive && agent.ArenaIndex == arenaIndex)
                yield return agent;
        }
    }
}
