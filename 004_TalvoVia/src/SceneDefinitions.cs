using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SFML.Graphics;
using SFML.System;

namespace TalvoVia;

/// <summary>The set of sprite definitions, with a fallback for undefined ids.</summary>
public sealed class SpriteLibrary
{
    private readonly Dictionary<string, SpriteDefinition> definitions;
    private readonly Dictionary<string, SpriteAsset> cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, AutoTileAsset> autoTileCache = new(StringComparer.OrdinalIgnoreCase);

    public SpriteLibrary(IEnumerable<SpriteDefinition> sprites)
    {
        definitions = new Dictionary<string, SpriteDefinition>(StringComparer.OrdinalIgnoreCase);
        foreach (var sprite in sprites)
        {
            // Blank ids are dropped. A repeated id, compared case-insensitively, keeps the last
            // definition.
            if (!string.IsNullOrWhiteSpace(sprite.Id))
            {
                definitions[sprite.Id] = sprite;
            }
        }
    }

    public static SpriteLibrary Load(string fileName = "sprites.json") =>
        new(SceneJson.LoadList<SpritesDocument, SpriteDefinition>(fileName, d => d.Sprites));

    /// <summary>True when the id has a real definition.</summary>
    public bool Has(string id) => definitions.ContainsKey(id);

    public IReadOnlyCollection<string> Ids => definitions.Keys;

    /// <summary>The raw definition, for callers that need it.</summary>
    public SpriteDefinition? Definition(string id) =>
        definitions.TryGetValue(id, out var definition) ? definition : null;

    /// <summary>Resolves a sprite asset, with a 1x1 placeholder for unknown ids.</summary>
    public SpriteAsset Get(string id)
    {
        // Placeholders are cached too, so an unknown id logs its warning only once per library.
        if (cache.TryGetValue(id, out var cached))
        {
            return cached;
        }

        SpriteAsset asset;
        if (definitions.TryGetValue(id, out var definition))
        {
            asset = ToAsset(definition);
        }
        else
        {
            Log.Warn($"Sprite '{id}' is not defined; using a placeholder.");
            asset = new SpriteAsset(
                SceneJson.MissingImageName, 1, 0f, Alignment.CENTER,
                0, 0, Alignment.CENTER, 0f, 0f, 1f, null, null);
        }

        cache[id] = asset;
        return asset;
    }

    /// <summary>True when the catalog definition enables atlas autotiling.</summary>
    public bool IsAutoTile(string id) =>
        definitions.TryGetValue(id, out var definition) && IsAutoTile(definition);

    /// <summary>
    /// Resolves metadata for an explicitly enabled autotile sprite.
    /// Returns null for ordinary sprites and unknown ids.
    /// </summary>
    public AutoTileAsset? GetAutoTile(string id)
    {
        // The definition is checked before the cache, so ordinary and unknown ids never enter the
        // autotile cache.
        if (!definitions.TryGetValue(id, out var definition) || !IsAutoTile(definition))
        {
            return null;
        }

        if (autoTileCache.TryGetValue(id, out var cached))
        {
            return cached;
        }

        var asset = ToAutoTileAsset(definition);
        autoTileCache[id] = asset;
        return asset;
    }

    /// <summary>
    /// Converts a definition to an asset, applying every field default.
    /// </summary>
    public static SpriteAsset ToAsset(SpriteDefinition def)
    {
        var maskWidth = def.MaskWidth;
        var maskHeight = def.MaskHeight;
        // A mask needs both sides positive. If either side is zero or negative, both are cleared,
        // so 16x0 becomes 0x0.
        if (maskWidth <= 0 || maskHeight <= 0)
        {
            maskWidth = 0;
            maskHeight = 0;
        }

        // OriginX and OriginY are only meaningful together; a lone coordinate
        // falls back to the named origin.
        var originX = def.OriginX;
        var originY = def.OriginY;
        if (originX.HasValue != originY.HasValue)
        {
            Log.Warn($"Sprite '{def.Id}' has only one custom-origin coordinate; using its named origin.");
            originX = null;
            originY = null;
        }

        // Frames is at least 1, fps is never negative, and a scale of zero or less becomes 1.
        return new SpriteAsset(
            file: string.IsNullOrWhiteSpace(def.File) ? SceneJson.MissingImageName : def.File,
            frames: Math.Max(1, def.Frames),
            fps: Math.Max(0f, def.Fps),
            origin: SceneJson.ParseAlignment(def.Origin),
            maskWidth: maskWidth,
            maskHeight: maskHeight,
            maskAlignment: SceneJson.ParseAlignment(def.MaskAlignment),
            offsetX: def.OffsetX,
            offsetY: def.OffsetY,
            scale: def.Scale > 0f ? def.Scale : 1f,
            originX: originX,
            originY: originY);
    }

    /// <summary>
    /// Converts an explicitly enabled autotile definition to typed metadata.
    /// </summary>
    public static AutoTileAsset ToAutoTileAsset(SpriteDefinition def)
    {
        if (!IsAutoTile(def))
        {
            throw new ArgumentException($"Sprite '{def.Id}' is not an enabled autotile.", nameof(def));
        }

        var mode = ParseAutoTileMode(def.AutoTileMode);
        return new AutoTileAsset(
            File: string.IsNullOrWhiteSpace(def.File) ? SceneJson.MissingImageName : def.File,
            TileWidth: def.AutoTileWidth!.Value,
            TileHeight: def.AutoTileHeight!.Value,
            Columns: def.AutoTileColumns is > 0 ? def.AutoTileColumns.Value : 4,
            UpdateMode: mode,
            Tolerance: def.AutoTileTolerance,
            ConnectionKey: def.AutoTileConnectionKey ?? def.Id);
    }

    /// <summary>
    /// Both pixel sizes must be positive. A mode name that does not parse counts as Disabled, so a
    /// typo turns autotiling off instead of throwing.
    /// </summary>
    private static bool IsAutoTile(SpriteDefinition definition) =>
        definition.AutoTileWidth is > 0 &&
        definition.AutoTileHeight is > 0 &&
        ParseAutoTileMode(definition.AutoTileMode) != AutoTileUpdateMode.Disabled;

    private static AutoTileUpdateMode ParseAutoTileMode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            // Atlas definitions opt in through their pixel dimensions.
            return AutoTileUpdateMode.OnRoomLoad;
        }

        return Enum.TryParse<AutoTileUpdateMode>(value, ignoreCase: true, out var mode)
            ? mode
            : AutoTileUpdateMode.Disabled;
    }
}

/// <summary>The set of object definitions, keyed by id.</summary>
public sealed class ObjectCatalog
{
    private readonly Dictionary<string, ObjectDefinition> definitions;

    public ObjectCatalog(IEnumerable<ObjectDefinition> objects)
    {
        definitions = new Dictionary<string, ObjectDefinition>(StringComparer.OrdinalIgnoreCase);
        foreach (var obj in objects)
        {
            if (!string.IsNullOrWhiteSpace(obj.Id))
            {
                definitions[obj.Id] = obj;
            }
        }
    }

    public static ObjectCatalog Load(string fileName = "objects.json") =>
        new(SceneJson.LoadList<ObjectsDocument, ObjectDefinition>(fileName, d => d.Objects));

    public ObjectDefinition? Get(string id) => definitions.TryGetValue(id, out var o) ? o : null;

    public bool Has(string id) => definitions.ContainsKey(id);

    public IReadOnlyCollection<string> Ids => definitions.Keys;
}

/// <summary>
/// Everything an object factory may ask about its inputs; this context lets
/// factories resolve sprite frames by asset id.
/// </summary>
public sealed class SceneObjectContext
{
    public required ObjectDefinition Definition { get; init; }
    public required InstancePlacement Placement { get; init; }
    public required SpriteLibrary Sprites { get; init; }

    /// <summary>The sprite asset of the placement or, failing that, of the object type.</summary>
    public SpriteAsset Sprite() => Sprites.Get(Placement.Sprite ?? Definition.Sprite ?? Definition.Id);

    /// <summary>Autotile metadata when the placement or type uses an autotile.</summary>
    public AutoTileAsset? AutoTile() => Sprites.GetAutoTile(Placement.Sprite ?? Definition.Sprite ?? Definition.Id);

    /// <summary>
    /// True once a factory has taken the resolved scale through <see cref="TakeScale"/>.
    /// </summary>
    public bool ScaleConsumed { get; private set; }

    /// <summary>
    /// Hands the resolved per-axis scale to a factory and marks it consumed.
    /// </summary>
    public (float X, float Y) TakeScale()
    {
        // The flag is set before resolving, so it stays set even if ResolveScale throws.
        ScaleConsumed = true;
        return SceneProtocol.ResolveScale(Placement, Definition);
    }
}

/// <summary>
/// Marks a GameObject class as the implementation of a scene object type id.
/// </summary>
[System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class SceneObjectTypeAttribute : System.Attribute
{
    /// <summary>The object type id this class answers to.</summary>
    public string ResourceId { get; }

    public SceneObjectTypeAttribute(string typeId)
    {
        if (string.IsNullOrWhiteSpace(typeId))
        {
            throw new System.ArgumentException("A scene object type id is required.", nameof(typeId));
        }

        // The id is trimmed, so " wall " and "wall" claim the same id. Registry lookups are also
        // case-insensitive.
        ResourceId = typeId.Trim();
    }
}

/// <summary>
/// Maps object type ids, case-insensitively, to factories. An explicit registration outranks
/// attribute discovery for the same id.
/// </summary>
public sealed class ObjectRegistry
{
    private readonly Dictionary<string, Func<SceneObjectContext, GameObject>> factories =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> explicitIds = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a registry, optionally binding every scene-object type the entry
    /// assembly declares with <see cref="SceneObjectTypeAttribute"/>.
    /// </summary>
    public ObjectRegistry(bool discoverAttributedTypes = true)
    {
        if (discoverAttributedTypes)
        {
            // GetEntryAssembly can return null, and Discover then binds nothing. This runs before
            // any Register call, so later explicit registrations replace discovered factories.
            Discover(Assembly.GetEntryAssembly());
        }
    }

    /// <summary>Binds a type id to a factory that builds that engine object.</summary>
    public ObjectRegistry Register(string typeId, Func<SceneObjectContext, GameObject> factory)
    {
        if (string.IsNullOrWhiteSpace(typeId))
        {
            throw new ArgumentException("An object type id is required.", nameof(typeId));
        }

        ArgumentNullException.ThrowIfNull(factory);

        // Registering an id again replaces its factory. The id is remembered, so later Discover
        // calls never overwrite or remove it.
        factories[typeId] = factory;
        explicitIds.Add(typeId);
        return this;
    }

    /// <summary>
    /// Scans an assembly for concrete GameObjects carrying the attribute and
    /// binds each to its public <see cref="SceneObjectContext"/> constructor.
    /// A type id already taken explicitly wins; a type id claimed by two
    /// attributed classes is unresolvable and the ambiguity is reported.
    /// </summary>
    public int Discover(Assembly? assembly)
    {
        if (assembly is null)
        {
            return 0;
        }

        IEnumerable<Type> types;
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException error)
        {
            // A type that fails to load must never discard assembly-wide
            // discovery; inspect every type that loaded.
            types = error.Types.OfType<Type>();
            Log.Warn($"Some scene object types in '{assembly.GetName().Name}' could not be inspected.");
        }

        var claims = new List<(string Id, Type Type, ConstructorInfo Constructor)>();
        foreach (var type in types)
        {
            var attribute = type.GetCustomAttribute<SceneObjectTypeAttribute>();
            if (attribute is null)
            {
                continue;
            }

            // Abstract and constructorless attributed classes cannot build anything,
            // so they are reported rather than silently skipped.
            if (type.IsAbstract || !typeof(GameObject).IsAssignableFrom(type))
            {
                Log.Warn($"Scene object type '{type.FullName}' must be a concrete GameObject; ignoring it.");
                continue;
            }

            // Only a public instance constructor taking exactly one SceneObjectContext qualifies.
            var constructor = type.GetConstructor(new[] { typeof(SceneObjectContext) });
            if (constructor is null)
            {
                Log.Warn($"Scene object type '{type.FullName}' needs a public SceneObjectContext constructor; ignoring it.");
                continue;
            }

            claims.Add((attribute.ResourceId, type, constructor));
        }

        var bound = 0;
        // Grouping uses the same case-insensitive comparer as the factory dictionary, so "Wall"
        // and "wall" count as one claim.
        foreach (var group in claims.GroupBy(c => c.Id, StringComparer.OrdinalIgnoreCase))
        {
            if (explicitIds.Contains(group.Key))
            {
                continue;
            }

            // The removal also drops a factory bound for this id by an earlier Discover call. An
            // ambiguous id then resolves to nothing rather than to one of the claimants.
            if (group.Skip(1).Any())
            {
                Log.Warn($"Multiple [SceneObjectType] classes claim '{group.Key}'; register one explicitly.");
                factories.Remove(group.Key);
                continue;
            }

            var constructor = group.First().Constructor;
            // The constructor is captured per id. Invoke wraps any exception the constructor
            // throws in TargetInvocationException.
            factories[group.Key] = context => (GameObject)constructor.Invoke(new object[] { context });
            bound++;
        }

        // Counts only ids bound by this call. Explicitly registered and ambiguous ids are
        // excluded.
        return bound;
    }

    public bool Has(string typeId) => factories.ContainsKey(typeId);

    public Func<SceneObjectContext, GameObject>? Get(string typeId) =>
        factories.TryGetValue(typeId, out var factory) ? factory : null;
}
