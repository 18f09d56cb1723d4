using System.Text.Json;

namespace TheChallenger.Game.Animation;

/// <summary>
/// A sprite kit for a rig, from the "kits" section of rig-sprite-kits.json: the art of each asset id the rig
/// binds to a bone (body parts by their own id, equipment as "slot:family", e.g. "weapon:sword").
/// Art sizes are in art pixels, <see cref="ArtPixelsPerMetre"/> of them to a rig metre.
/// </summary>
public sealed class ModularRigKit
{
    private readonly Dictionary<string, Part> _parts;

    private ModularRigKit(string name, string? rig, string? family, float artPixelsPerMetre, float scale,
        Dictionary<string, Part> parts)
    {
        Name = name;
        Rig = rig;
        Family = family;
        ArtPixelsPerMetre = artPixelsPerMetre;
        Scale = scale;
        _parts = parts;
    }

    public string Name { get; }
    /// <summary>The rig (contract id) the kit is drawn on; null leaves it to the creature type.</summary>
    public string? Rig { get; }
    /// <summary>A weapon family the kit always animates with (e.g. "claw" for beasts); null follows the loadout.</summary>
    public string? Family { get; }
    public float ArtPixelsPerMetre { get; }
    /// <summary>The kit's size relative to the unit's footprint.</summary>
    public float Scale { get; }

    public bool TryGetPart(string assetId, out Part part) => _parts.TryGetValue(assetId, out part!);

    /// <summary>
    /// Reads one kit. Each part: width, height, originX, originY (art pixels); optional region [x, y, w, h]
    /// in the atlas (else the kit's), slot, effect, tint ("#rrggbb", drawn untinted by the unit), scale,
    /// rotation, along, across, mirror.
    /// </summary>
    public static ModularRigKit Parse(string name, JsonElement kit)
    {
        int[] region = ReadRegion(kit) ?? [0, 0, 1, 1];
        var parts = new Dictionary<string, Part>(StringComparer.OrdinalIgnoreCase);
        if (kit.TryGetProperty("parts", out var list))
        {
            foreach (var property in list.EnumerateObject())
            {
                var p = property.Value;
                int[] r = ReadRegion(p) ?? region;
                parts[property.Name] = new Part(
                    Number(p, "width", 1f), Number(p, "height", 1f), Number(p, "originX", 0f), Number(p, "originY", 0f),
                    r[0], r[1], r[2], r[3],
                    Text(p, "slot") ?? property.Name, Text(p, "effect"), Text(p, "tint"),
                    Number(p, "scale", 1f), Number(p, "rotation", 0f), Number(p, "along", 0f), Number(p, "across", 0f),
                    p.TryGetProperty("mirror", out var mirror) && mirror.ValueKind == JsonValueKind.True);
            }
        }
        return new ModularRigKit(name, Text(kit, "rig"), Text(kit, "family"),
            MathF.Max(1f, Number(kit, "artPixelsPerMetre", 100f)), Number(kit, "scale", 1f), parts);
    }

    private static int[]? ReadRegion(JsonElement element)
        => element.TryGetProperty("region", out var r) && r.ValueKind == JsonValueKind.Array && r.GetArrayLength() == 4
            ? r.EnumerateArray().Select(v => v.GetInt32()).ToArray()
            : null;

    private static float Number(JsonElement element, string name, float fallback)
        => element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : fallback;

    private static string? Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>One piece of art: its size and pivot in art pixels, its atlas region and how it sits on its bone.</summary>
    public readonly record struct Part(
        float Width, float Height, float OriginX, float OriginY,
        int RegionX, int RegionY, int RegionWidth, int RegionHeight,
        string Slot, string? Effect, string? Tint,
        float Scale, float Rotation, float Along, float Across, bool Mirror);
}
