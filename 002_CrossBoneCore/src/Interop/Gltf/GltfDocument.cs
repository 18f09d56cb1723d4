/*
 * Mirrors the glTF 2.0 JSON layout as plain classes that System.Text.Json maps both ways with the
 * shared options on GltfDocument. Objects point at each other by list index, not by reference.
 * Nodes name a mesh and a skin, skins list joint nodes, and animation channels name a sampler and
 * a node. Samplers and primitives name accessors, accessors name buffer views, and views name
 * buffers. GltfReader deserializes into this model and follows those indices to reach the raw
 * bytes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CrossBone.Core.Interop.Gltf;

// The glTF 2.0 document model: the parts CrossBone reads and writes. Unset (null) members are not written.

public sealed class GltfDocument
{
    /// <summary>
    /// Reads match property names case-insensitively, and writes use camelCase names such as
    /// "bufferViews" and "byteOffset", which are the names glTF uses.
    /// </summary>
    public static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Non-null by default, so a document built in code still writes an asset block with version
    /// "2.0".
    /// </summary>
    public GltfAsset Asset { get; set; } = new();
    /// <summary>
    /// Index into Scenes of the default scene, or null when the file names none.
    /// </summary>
    public int? Scene { get; set; }
    public List<GltfScene>? Scenes { get; set; }
    public List<GltfNode>? Nodes { get; set; }
    public List<GltfMesh>? Meshes { get; set; }
    public List<GltfSkin>? Skins { get; set; }
    public List<GltfMaterial>? Materials { get; set; }
    public List<GltfAnimation>? Animations { get; set; }
    public List<GltfAccessor>? Accessors { get; set; }
    public List<GltfBufferView>? BufferViews { get; set; }
    public List<GltfBuffer>? Buffers { get; set; }
    /// <summary>
    /// Kept as raw JSON, so extras survive a read and a write without a typed model.
    /// </summary>
    public JsonElement? Extras { get; set; }
}

public sealed class GltfAsset
{
    public string Version { get; set; } = "2.0";
    public string? Generator { get; set; }
}

public sealed class GltfScene
{
    public string? Name { get; set; }
    public List<int>? Nodes { get; set; }
}

public sealed class GltfNode
{
    public string? Name { get; set; }
    public List<int>? Children { get; set; }
    /// <summary>
    /// Translation is [x, y, z], rotation is a quaternion [x, y, z, w] and scale is [x, y, z], as
    /// glTF stores them; null means the member was absent.
    /// </summary>
    public float[]? Translation { get; set; }
    public float[]? Rotation { get; set; }
    public float[]? Scale { get; set; }
    public int? Mesh { get; set; }
    public int? Skin { get; set; }
}

public sealed class GltfMesh
{
    public string? Name { get; set; }
    public List<GltfPrimitive> Primitives { get; set; } = [];
}

public sealed class GltfPrimitive
{
    /// <summary>
    /// Maps an attribute name such as POSITION to the index of the accessor holding its data.
    /// </summary>
    public Dictionary<string, int> Attributes { get; set; } = new();
    public int? Indices { get; set; }
    public int? Material { get; set; }
    public int? Mode { get; set; }
}

public sealed class GltfSkin
{
    public string? Name { get; set; }
    public int? InverseBindMatrices { get; set; }
    public int? Skeleton { get; set; }
    public List<int> Joints { get; set; } = [];
}

public sealed class GltfMaterial
{
    public string? Name { get; set; }
    public GltfPbrMetallicRoughness? PbrMetallicRoughness { get; set; }
    public bool DoubleSided { get; set; }
}

public sealed class GltfPbrMetallicRoughness
{
    public float[]? BaseColorFactor { get; set; }
    public float? MetallicFactor { get; set; }
    public float? RoughnessFactor { get; set; }
}

public sealed class GltfAnimation
{
    public string? Name { get; set; }
    public List<GltfAnimationChannel> Channels { get; set; } = [];
    public List<GltfAnimationSampler> Samplers { get; set; } = [];
    public JsonElement? Extras { get; set; }
}

public sealed class GltfAnimationSampler
{
    /// <summary>
    /// Both are accessor indices: Input holds keyframe times and Output holds the values for the
    /// channel's path.
    /// </summary>
    public int Input { get; set; }
    public int Output { get; set; }
    /// <summary>LINEAR (the default when unset), STEP or CUBICSPLINE.</summary>
    public string? Interpolation { get; set; }
}

public sealed class GltfAnimationChannel
{
    public int Sampler { get; set; }
    public GltfAnimationTarget Target { get; set; } = new();
}

public sealed class GltfAnimationTarget
{
    /// <summary>
    /// The animated node's index; null leaves the channel with no node.
    /// </summary>
    public int? Node { get; set; }
    /// <summary>translation, rotation, scale or weights.</summary>
    public string Path { get; set; } = string.Empty;
}

public sealed class GltfAccessor
{
    public int? BufferView { get; set; }
    /// <summary>
    /// A zero offset and a false Normalized are left out on write, while nulls are already dropped
    /// by the shared options.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int ByteOffset { get; set; }
    /// <summary>
    /// A numeric component code; GltfReader turns it into a byte size and a decode rule, and it
    /// throws on any code it does not list.
    /// </summary>
    public int ComponentType { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Normalized { get; set; }
    public int Count { get; set; }
    /// <summary>
    /// Defaults to SCALAR, one component per element.
    /// </summary>
    public string Type { get; set; } = "SCALAR";
    public float[]? Min { get; set; }
    public float[]? Max { get; set; }
}

public sealed class GltfBufferView
{
    public int Buffer { get; set; }
    public int ByteOffset { get; set; }
    public int ByteLength { get; set; }
    /// <summary>
    /// GltfReader treats null or a value of 0 or less as tightly packed elements.
    /// </summary>
    public int? ByteStride { get; set; }
    public int? Target { get; set; }
}

public sealed class GltfBuffer
{
    public int ByteLength { get; set; }
    /// <summary>
    /// Null means the bytes come from elsewhere; GltfReader accepts that only for buffer 0 of a
    /// binary file with a BIN chunk.
    /// </summary>
    public string? Uri { get; set; }
}
