using SFML.Graphics;
using SFML.System;

namespace TalvoVia;

/// <summary>
/// An instance in the active room: it steps each fixed step (<see cref="Loop"/>), draws in depth
/// order (<see cref="Draw"/>, <see cref="DrawGUI"/>) and, when it can collide, gets
/// <see cref="Collision"/> calls. It joins the active room of <see cref="Game.ActiveGame"/> when built.
/// </summary>
public class GameObject : IInstance
{
    private static long lastInstanceId;
    private readonly List<Alarm> alarms = [];
    private FrameAnimation? animation;
    private Vector2f position;
    private Sprite sprite = null!;
    private int depth;

    /// <param name="imageName">Sprite id in the sprite library (sprites.json); empty for none.</param>
    /// <param name="canCollide">Whether the instance takes part in collisions and linecasts.</param>
    public GameObject(string imageName, bool canCollide)
    {
        Engine = Game.ActiveGame ?? throw new InvalidOperationException("Create the Game before any GameObject.");
        InstanceId = Interlocked.Increment(ref lastInstanceId);
        HasCollision = canCollide;
        CollisionMask = new CollisionMask(this);
        if (!string.IsNullOrEmpty(imageName))
        {
            SetSprite(Engine.RoomData.Sprites.Get(imageName));
            if (Engine.RoomData.Sprites.GetAutoTile(imageName) is { } autoTile)
            {
                AutoTile = autoTile;
                AutoTileSystem.Show(this, TileConnections.None);
            }
        }

        Engine.ActiveRoom?.Add(this);
    }

    /// <summary>The game this instance lives in.</summary>
    public Game Engine { get; }

    public long InstanceId { get; }

    /// <summary>The stable id of a scene placement (rooms.json), or null for instances made in code.</summary>
    public string? SceneInstanceId { get; set; }

    public bool HasCollision { get; }

    /// <summary>The auto-tile atlas this instance shows a tile of, or null.</summary>
    public AutoTileAsset? AutoTile { get; }

    public CollisionMask CollisionMask { get; }

    public bool IsMarkedToBeDeleted { get; private set; }

    /// <summary>Larger depths draw first (further back).</summary>
    public int Depth
    {
        get => depth;
        set
        {
            if (depth != value)
            {
                depth = value;
                Engine.RoomData.DepthOrderDirty = true;
            }
        }
    }

    public Vector2f Position
    {
        get => position;
        set
        {
            position = value;
            if (sprite is not null)
            {
                sprite.Position = value;
            }
        }
    }

    /// <summary>The sprite drawn by the default <see cref="Draw"/>; null for instances without an image.</summary>
    public Sprite Sprite
    {
        get => sprite;
        set
        {
            sprite = value;
            if (sprite is not null)
            {
                sprite.Position = position;
            }
        }
    }

    /// <summary>Marks the instance for deletion; it leaves the room at the end of the step.</summary>
    public void Destroy() => IsMarkedToBeDeleted = true;

    /// <summary>An alarm that this instance ticks once per step before <see cref="Loop"/>.</summary>
    protected Alarm CreateAlarm(Action onFire)
    {
        var alarm = new Alarm(onFire);
        alarms.Add(alarm);
        return alarm;
    }

    /// <summary>Called by the engine each step: alarms tick, the sprite animates, then <see cref="Loop"/> runs.</summary>
    public void Step()
    {
        for (var index = 0; index < alarms.Count; index++)
        {
            alarms[index].Tick();
        }

        if (animation is not null && animation.Tick(Engine.DeltaSeconds) && sprite is not null)
        {
            sprite.TextureRect = FrameMath.FrameRect(sprite.Texture.Size, animation.FrameCount, animation.CurrentFrame);
        }

        Loop();
    }

    public virtual void Loop()
    {
    }

    /// <summary>Draws <see cref="Sprite"/> at <see cref="Position"/> into the current target.</summary>
    public virtual void Draw()
    {
        if (sprite is not null)
        {
            Engine.Target.Draw(sprite);
        }
    }

    public virtual void DrawGUI()
    {
    }

    public virtual void Collision(GameObject other)
    {
    }

    /// <summary>The drawn sprite's world bounds; false for instances without a sprite.</summary>
    public bool TryGetWorldBounds(out FloatRect bounds)
    {
        if (sprite is null)
        {
            bounds = default;
            return false;
        }

        bounds = sprite.GetGlobalBounds();
        return true;
    }

    /// <summary>Uses a sprite asset: texture, first frame, origin, scale and collision mask.</summary>
    internal void SetSprite(SpriteAsset asset)
    {
        var texture = Assets.GetTexture(asset.File);
        var frameRect = FrameMath.FrameRect(texture.Size, asset.Frames, 0);
        var frameSize = new Vector2f(frameRect.Width, frameRect.Height);
        Sprite = new Sprite(texture)
        {
            TextureRect = frameRect,
            Origin = asset.OriginX is { } x && asset.OriginY is { } y
                ? new Vector2f(x, y)
                : -MaskAlignment.OffsetFor(asset.Origin, frameSize),
            Scale = new Vector2f(asset.Scale, asset.Scale),
        };
        animation = asset.Frames > 1 ? new FrameAnimation(asset.Frames, asset.Fps) : null;
        // Without an explicit mask the whole scaled frame, placed by the sprite origin, collides.
        var maskSize = asset.MaskWidth > 0 ? new Vector2f(asset.MaskWidth, asset.MaskHeight) * asset.Scale : frameSize * asset.Scale;
        CollisionMask.Size = maskSize;
        CollisionMask.Offset = asset.MaskWidth > 0
            ? MaskAlignment.OffsetFor(asset.MaskAlignment, maskSize) + new Vector2f(asset.OffsetX, asset.OffsetY)
            : -Sprite.Origin * asset.Scale;
    }
}

/// <summary>An instance that keeps stepping while the game is paused.</summary>
public interface IStepWhilePaused
{
}

/// <summary>The axis-aligned collision box of an instance, following its position.</summary>
public sealed class CollisionMask
{
    private readonly GameObject owner;

    internal CollisionMask(GameObject owner) => this.owner = owner;

    public Vector2f Size { get; set; }

    /// <summary>From the instance's position to the box's top-left corner.</summary>
    public Vector2f Offset { get; set; }

    public FloatRect Bounds => new(owner.Position.X + Offset.X, owner.Position.Y + Offset.Y, Size.X, Size.Y);
}
