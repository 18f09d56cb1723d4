using SFML.System;

namespace TalvoVia;

/// <summary>One loaded room: its instances in creation order, in depth order and those that collide.</summary>
public sealed class Room
{
    private readonly RoomData roomData;

    public Room(string name, RoomData roomData)
    {
        RoomName = name;
        this.roomData = roomData;
    }

    public string RoomName { get; }

    public SortedList<long, GameObject> Instances_SortedByCreation { get; } = new();

    public List<GameObject> Instances_SortedByDepth { get; } = [];

    public List<GameObject> InstancesWithCollisionMask_SortedByCreation { get; } = [];

    /// <summary>Places the room's instances: the game's design first, then the scene placements of rooms.json.</summary>
    public void Load()
    {
        IsLoaded = true;
        roomData.Build(RoomName);
        InstanceBookkeeping.ResortByDepthDescending(Instances_SortedByDepth);
        roomData.DepthOrderDirty = false;
        AutoTileSystem.Apply(Instances_SortedByCreation.Values);
    }

    /// <summary>False between a room change and the step that loads the new room.</summary>
    internal bool IsLoaded { get; private set; }

    internal void Add(GameObject instance)
    {
        Instances_SortedByCreation.Add(instance.InstanceId, instance);
        Instances_SortedByDepth.Add(instance);
        if (instance.HasCollision)
        {
            InstancesWithCollisionMask_SortedByCreation.Add(instance);
        }

        roomData.DepthOrderDirty = true;
        roomData.HasDynamicAutoTiles |= instance.AutoTile?.UpdateMode == AutoTileUpdateMode.Dynamic;
    }
}

/// <summary>
/// The game's rooms: their names and how each is built. A game subclasses it, creates its
/// instances in <see cref="SetDesign"/>; rooms listed in rooms.json also get their placements.
/// </summary>
public abstract class RoomData
{
    private SpriteLibrary? sprites;
    private ObjectCatalog? objects;
    private RoomsDocument? rooms;

    /// <summary>Builds scene placements whose object type has no factory as plain sprite instances.</summary>
    protected RoomData(ObjectRegistry? registry = null)
    {
        Registry = registry ?? new ObjectRegistry();
    }

    /// <summary>The room names, in navigation order.</summary>
    public abstract IReadOnlyList<string> GetRooms();

    /// <summary>Creates the instances of a room (they join it as they are built).</summary>
    protected abstract void SetDesign(string roomName);

    public ObjectRegistry Registry { get; }

    /// <summary>The sprite library read from sprites.json.</summary>
    public SpriteLibrary Sprites => sprites ??= SpriteLibrary.Load(SceneConfig.Default.SpritesFile);

    /// <summary>The object types read from objects.json.</summary>
    public ObjectCatalog Objects => objects ??= ObjectCatalog.Load(SceneConfig.Default.ObjectsFile);

    /// <summary>Set when an instance changes depth or joins; the game resorts before drawing.</summary>
    public bool DepthOrderDirty { get; set; }

    /// <summary>Whether auto-tiles are re-resolved when their topology changes during play.</summary>
    public bool HasDynamicAutoTiles { get; protected internal set; }

    /// <summary>Re-reads the scene data (sprites, objects, rooms); the game then replays the room.</summary>
    public virtual bool ReloadContent()
    {
        sprites = null;
        objects = null;
        rooms = null;
        return true;
    }

    internal void Build(string roomName)
    {
        SetDesign(roomName);
        rooms ??= SceneJson.LoadOrNew<RoomsDocument>(SceneConfig.Default.RoomsFile);
        var room = rooms.Rooms?.FirstOrDefault(r => string.Equals(r.Name, roomName, StringComparison.OrdinalIgnoreCase));
        foreach (var placement in room?.Instances ?? [])
        {
            var definition = Objects.Get(placement.Object) ?? new ObjectDefinition { Id = placement.Object };
            var context = new SceneObjectContext { Definition = definition, Placement = placement, Sprites = Sprites };
            var instance = Registry.Get(placement.Object) is { } factory
                ? factory(context)
                : new GameObject(placement.Sprite ?? definition.Sprite ?? definition.Id, definition.Solid);
            instance.SceneInstanceId = placement.Id;
            instance.Position = new Vector2f(placement.X, placement.Y);
            if (!context.ScaleConsumed && instance.Sprite is not null)
            {
                var (x, y) = context.TakeScale();
                instance.Sprite.Scale = new Vector2f(instance.Sprite.Scale.X * x, instance.Sprite.Scale.Y * y);
                instance.CollisionMask.Size = new Vector2f(instance.CollisionMask.Size.X * x, instance.CollisionMask.Size.Y * y);
                instance.CollisionMask.Offset = new Vector2f(instance.CollisionMask.Offset.X * x, instance.CollisionMask.Offset.Y * y);
            }

            if (placement.Depth is { } depth)
            {
                instance.Depth = depth;
            }
        }
    }
}
