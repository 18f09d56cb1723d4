using System.Text.Json;
using CombatCore.Attacks;
using LufulusOnline.Simulation.Equipment;
using SFML.Graphics;
using SFML.System;
using TalvoVia;
using TheChallenger.Contracts;
using TheChallenger.Game.Animation;
using TheChallenger.Match;

namespace TheChallenger.Game;

/// <summary>
/// Draws units as posed CrossBone rigs: loads the shipped rigs and sprite kits, picks a rig and kit per
/// creature type or player, keeps one pose state per actor (in the rig adapters) and paints each posed part
/// as a quad into one vertex batch over the shared atlas.
/// </summary>
public sealed class RigUnitPainter
{
    /// <summary>The rigs the client ships, paths relative to the program folder.</summary>
    public static IReadOnlyList<RigDefinition> Definitions { get; } =
    [
        new("Humanoid", ".Resources/.Rigs/humanoid.xbone.json", ".Resources/.Rigs/humanoid.contract.json", "humanoid"),
    ];

    /// <summary>The kit of a creature type without its own: the challenger's, tinted per unit.</summary>
    public const string CreatureKit = "challenger";
    private static readonly Color WeaponTint = new(214, 218, 226);

    private readonly Dictionary<string, CrossBoneRigAdapter> _rigs = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ModularRigKit> _kits = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, CreatureTypeDefinition> _creatureTypes = [];
    private readonly Dictionary<(int?, string?), RigKitSelection> _selections = [];
    private readonly CrossBoneSpriteRig _batch = new(WorldView.PixelsPerMetre);
    private readonly string? _atlasPath;
    private Texture? _atlas;
    private bool _atlasTried;
    private RenderTarget? _target;
    private FloatRect _view;

    public RigUnitPainter()
        : this(ContentLoader.Load().Catalog, AppContext.BaseDirectory)
    {
    }

    /// <summary>Loads the rigs of <see cref="Definitions"/> and the kits under <paramref name="baseDirectory"/>.</summary>
    public RigUnitPainter(ContentCatalog? content, string baseDirectory)
    {
        foreach (var definition in Definitions)
        {
            var rig = CrossBoneRigAdapter.TryLoad(
                Path.Combine(baseDirectory, definition.ProjectFile),
                Path.Combine(baseDirectory, definition.ContractFile),
                definition.ContractId);
            if (rig != null)
                _rigs[definition.ContractId] = rig;
        }
        foreach (var type in content?.CreatureTypes.Types ?? [])
        {
            foreach (int id in type.CreatureIds)
                _creatureTypes.TryAdd(id, type);
        }

        var resources = Path.Combine(baseDirectory, ".Resources");
        var kitsFile = Path.Combine(resources, ".Data", "rig-sprite-kits.json");
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(kitsFile));
            var root = document.RootElement;
            if (root.TryGetProperty("atlas", out var atlas) && atlas.GetString() is { Length: > 0 } file)
                _atlasPath = Path.Combine(resources, ".Images", file);
            if (root.TryGetProperty("kits", out var kits))
            {
                foreach (var kit in kits.EnumerateObject())
                    _kits[kit.Name] = ModularRigKit.Parse(kit.Name, kit.Value);
            }
        }
        catch (Exception exception) when (exception is IOException or JsonException or InvalidOperationException
            or UnauthorizedAccessException)
        {
            LoggingBootstrap.Warn($"Rig sprite kits '{kitsFile}' failed to load ({exception.Message}); units will draw as primitives.");
        }
    }

    /// <summary>Rigs that loaded; a unit whose rig is missing draws as UnitLayer's fallback.</summary>
    public IEnumerable<CrossBoneRigAdapter> Rigs => _rigs.Values;

    public int Posed { get; private set; }
    public int Pieces { get; private set; }
    public int Vertices { get; private set; }
    public int BatchRuns { get; private set; }

    /// <summary>Starts a frame: the batch culls against <paramref name="view"/> (world pixels) and the counters restart.</summary>
    public void BeginFrame(RenderTarget target, FloatRect view)
    {
        _target = target;
        _view = view;
        _batch.Begin(view);
        Posed = Pieces = Vertices = BatchRuns = 0;
    }

    /// <summary>Draws what is queued in one run and empties the batch.</summary>
    public void Flush()
    {
        if (_target is null || _batch.BoneCount == 0)
            return;
        _batch.Draw(_target, Atlas());
        Vertices += _batch.LastDrawnVertexCount;
        BatchRuns++;
        _batch.Begin(_view);
    }

    public bool IsVisible(Vector2f screen, float radiusPixels) => _batch.IsActorVisible(screen, radiusPixels);

    /// <summary>
    /// The rig and kit for a unit: a player names its kit; a creature's base template finds its creature type,
    /// whose rig key picks the rig and whose key picks a kit of that name (else <see cref="CreatureKit"/>).
    /// </summary>
    public RigKitSelection Select(int? baseTemplateId, string? kit)
    {
        if (_selections.TryGetValue((baseTemplateId, kit), out var known))
            return known;
        CreatureTypeDefinition? type = baseTemplateId is int id && _creatureTypes.TryGetValue(id, out var found) ? found : null;
        string kitName = kit ?? (type is not null && _kits.ContainsKey(type.Key) ? type.Key : CreatureKit);
        _kits.TryGetValue(kitName, out var chosenKit);
        string rigKey = type?.Rig ?? chosenKit?.Rig ?? "humanoid";
        _rigs.TryGetValue(rigKey, out var rig);
        return _selections[(baseTemplateId, kit)] = new RigKitSelection(rig, chosenKit);
    }

    /// <summary>
    /// The weapon family the unit animates with: the kit's own when it names one, else the agent's weapon type,
    /// else the player's equipped weapon template (bare hands without one).
    /// </summary>
    public string AnimationFamily(RigKitSelection selection, UnitRigLoadout loadout)
    {
        if (selection.Kit?.Family is { } family)
            return WeaponFamily.Parse(family) ?? WeaponFamily.Unarmed;
        if (!loadout.IsPlayer)
            return WeaponFamily.Of(loadout.AgentWeaponType);
        int type = loadout.WeaponTemplateId - EquipmentTemplates.WeaponTemplateBase;
        return loadout.WeaponTemplateId != 0 && type is > 0 and <= byte.MaxValue && Enum.IsDefined((WeaponType)type)
            ? WeaponFamily.Of((WeaponType)type)
            : WeaponFamily.Unarmed;
    }

    /// <summary>
    /// Poses an actor: the rig's own clip when it has one, else the generic Lufulus clip, else idle. When
    /// <paramref name="posed"/> is false the actor's last pose is held (a never-posed actor poses anyway).
    /// </summary>
    public RigPoseFrame? Pose(RigKitSelection selection, int actorId, ClipChoice clip, SwingSample? swing,
        float delta, bool posed)
    {
        if (selection.Rig is not { } rig)
            return null;
        if (!posed && rig.LastFrame(actorId) is { } held)
            return held;
        string? name = rig.ClipNames.Contains(clip.Preferred) ? clip.Preferred
            : rig.ClipNames.Contains(clip.LufulusClip) ? clip.LufulusClip
            : rig.ClipNames.Contains(UnitClipSelector.Idle) ? UnitClipSelector.Idle
            : null;
        if (name is null)
            return null;
        var frame = rig.TryPose(actorId, new RigPlaybackRequest(name, swing), delta);
        if (frame != null)
            Posed++;
        return frame;
    }

    /// <summary>
    /// Queues the posed parts of one unit, in render order, as quads into the batch. False when the unit has
    /// no kit or nothing of it could be drawn (UnitLayer then draws its fallback).
    /// </summary>
    public bool Paint(RigKitSelection selection, RigPoseFrame pose, RigPaint paint)
    {
        if (selection.Rig is not { } rig || selection.Kit is not { } kit || pose.Bones.Length == 0)
            return false;
        float ppm = 2f * paint.RadiusPixels * kit.Scale / rig.RestSpanMetres;
        if (!float.IsFinite(ppm) || ppm <= 0f)
            return false;
        string family = AnimationFamily(selection, paint.Loadout);
        float facingRadians = paint.FacingDegrees * MathF.PI / 180f;
        int painted = 0;
        foreach (var slot in pose.Slots)
        {
            if (slot.BoneIndex < 0 || slot.BoneIndex >= pose.Bones.Length
                || !TryPart(kit, slot, family, paint.Loadout, out var part, out bool equipment))
                continue;
            var bone = pose.Bones[slot.BoneIndex];
            var effect = RigPartPlacement.EffectFor(part.Effect, part.Slot);
            float partScale = part.Scale * (effect == RigPartEffect.Torso ? paint.Breath : 1f);
            var place = RigPartPlacement.Place(new RigPartInput
            {
                PixelsPerRigMetre = ppm,
                // A fallen body lies collapsed along its facing axis.
                BoneX = paint.Fallen ? bone.WorldX * 0.6f : bone.WorldX,
                BoneY = bone.WorldY,
                QuatX = bone.QuatX, QuatY = bone.QuatY, QuatZ = bone.QuatZ, QuatW = bone.QuatW,
                ArtScale = ppm / kit.ArtPixelsPerMetre,
                PartScale = partScale,
                PaintedLength = part.Width,
                ScaleX = equipment ? RigPartPlacement.WeaponLength(paint.Clip, paint.Swing) : 1f,
                ScaleY = 1f,
                FacingDegrees = paint.FacingDegrees,
                Mirror = part.Mirror,
                OffsetAlong = part.Along,
                OffsetAcross = part.Across,
                RotationDegrees = part.Rotation,
            });
            // Recoil pulls the weapon side (the rig's right) back against the facing.
            float recoil = slot.BoneName.StartsWith("r_", StringComparison.OrdinalIgnoreCase) ? paint.Recoil : 0f;
            var origin = new Vector2f(
                paint.Screen.X + place.X - MathF.Cos(facingRadians) * recoil,
                paint.Screen.Y + place.Y - MathF.Sin(facingRadians) * recoil);
            _batch.AddBoneSprite(origin, 0f, 0f, place.RotationDegrees,
                new Vector2f(part.Width * place.ScaleX, part.Height * place.ScaleY),
                new Vector2f(part.OriginX * place.ScaleX, part.OriginY * place.ScaleY),
                new IntRect(part.RegionX, part.RegionY, part.RegionWidth, part.RegionHeight),
                Tint(part, effect, equipment, paint));
            painted++;
        }
        Pieces += painted;
        return painted > 0;
    }

    /// <summary>Drops an actor's pose state from every rig.</summary>
    public void Forget(int actorId)
    {
        foreach (var rig in _rigs.Values)
            rig.Forget(actorId);
    }

    /// <summary>
    /// The art for a slot. Body parts are looked up by their asset id; equipment by "slot:family". A player
    /// shows only what is equipped (the weapon slot needs a weapon, the offhand a bow or an offhand item).
    /// </summary>
    private static bool TryPart(ModularRigKit kit, RigAssetSlot slot, string family, UnitRigLoadout loadout,
        out ModularRigKit.Part part, out bool equipment)
    {
        equipment = !slot.IsSprite;
        if (slot.IsSprite)
            return kit.TryGetPart(slot.AssetId, out part);
        part = default;
        if (family.Length > 0 && kit.TryGetPart(slot.AssetId + ":" + family, out part))
            return true;
        return loadout.IsPlayer && loadout.OffhandTemplateId != 0 && kit.TryGetPart(slot.AssetId + ":item", out part);
    }

    private static Color Tint(ModularRigKit.Part part, RigPartEffect effect, bool equipment, RigPaint paint)
    {
        Color color = part.Tint is { } fixedTint ? ArenaPalette.Parse(fixedTint)
            : equipment ? WeaponTint
            : effect switch
            {
                RigPartEffect.Head => ArenaPalette.Lighten(paint.Color, 0.3f),
                RigPartEffect.Arm => ArenaPalette.Darken(paint.Color, 0.2f),
                RigPartEffect.Hand => ArenaPalette.Lighten(paint.Color, 0.15f),
                RigPartEffect.Torso => paint.Color,
                _ => ArenaPalette.Darken(paint.Color, 0.45f),
            };
        return ArenaPalette.WithAlpha(color, (byte)(color.A * paint.Alpha / 255));
    }

    /// <summary>The kits' atlas, loaded on the first draw; without it the parts draw as flat quads.</summary>
    private Texture? Atlas()
    {
        if (_atlasTried)
            return _atlas;
        _atlasTried = true;
        if (_atlasPath is null || !File.Exists(_atlasPath))
            return null;
        try
        {
            _atlas = new Texture(_atlasPath) { Smooth = true };
        }
        catch (Exception exception)
        {
            LoggingBootstrap.Warn($"Rig atlas '{_atlasPath}' failed to load ({exception.Message}); parts draw flat.");
        }
        return _atlas;
    }
}
