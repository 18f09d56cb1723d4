/*
 * Opens a glTF file in either its chunked binary form or plain JSON, deserializes it into
 * GltfDocument, and loads every buffer's bytes into memory at once. The constructor is private, so
 * Load is the only way in. After Load returns, ReadFloats works from memory alone. It goes from
 * accessor to buffer view to buffer, steps through elements by stride and decodes each component
 * by its component type.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace CrossBone.Core.Interop.Gltf;

/// <summary>Loads a .glb or .gltf file and reads its accessors as floats.</summary>
public sealed class GltfReader
{
    /// <summary>
    /// One byte array per entry of Document.Buffers, in the same order, so a view's Buffer value
    /// indexes it directly.
    /// </summary>
    private readonly List<byte[]> _buffers;

    public GltfDocument Document { get; }

    private GltfReader(GltfDocument document, List<byte[]> buffers)
    {
        Document = document;
        _buffers = buffers;
    }

    /// <summary>
    /// A .glb takes its first buffer from the BIN chunk; other buffers (and all of a .gltf's) come
    /// from data: URIs or files beside the document. Throws InvalidDataException on a bad file.
    /// </summary>
    public static GltfReader Load(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        byte[]? bin = null;
        ReadOnlySpan<byte> json = bytes;
        // A file of at least 12 bytes whose first four bytes match the binary container tag is
        // read as chunks from byte 12 on. Any other file is parsed whole as JSON text.
        if (bytes.Length >= 12 && BinaryPrimitives.ReadUInt32LittleEndian(bytes) == 0x46546C67u)
        {
            int offset = 12;
            // Cleared so that a binary file with no JSON chunk is caught below, rather than its
            // raw bytes being parsed as JSON.
            json = default;
            while (offset + 8 <= bytes.Length)
            {
                // The length is read as unsigned and cast to int, so a value over int.MaxValue
                // turns negative and the next check rejects it.
                int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset));
                uint type = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset + 4));
                if (length < 0 || offset + 8 + length > bytes.Length)
                    throw new InvalidDataException($"'{path}': GLB chunk runs past the end of the file.");
                var chunk = bytes.AsSpan(offset + 8, length);
                // Only the first JSON chunk and the first BIN chunk are kept, and any other chunk
                // is skipped. The BIN chunk is copied out with ToArray so it can be stored in the
                // buffer list.
                if (type == 0x4E4F534Au && json.IsEmpty) json = chunk;
                else if (type == 0x004E4942u && bin is null) bin = chunk.ToArray();
                offset += 8 + length;
            }
            if (json.IsEmpty)
                throw new InvalidDataException($"'{path}': GLB has no JSON chunk.");
        }

        var document = JsonSerializer.Deserialize<GltfDocument>(json, GltfDocument.SerializerOptions)
            ?? throw new InvalidDataException($"'{path}': empty glTF document.");
        var buffers = new List<byte[]>();
        // Relative buffer URIs are resolved against the document's own folder, not the working
        // directory.
        string directory = Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".";
        // A URI starting with data: (case ignored) is decoded as base64 from after its first
        // comma. Any other URI is unescaped, so %20 becomes a space, and then read as a file.
        foreach (var (buffer, index) in (document.Buffers ?? []).Select((b, i) => (b, i)))
        {
            // A buffer with no URI is valid only at index 0 when a BIN chunk was found; the throw
            // sits inside the conditional expression.
            if (buffer.Uri is null)
                buffers.Add(index == 0 && bin is not null ? bin : throw new InvalidDataException($"'{path}': buffer {index} has no data."));
            else if (buffer.Uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                buffers.Add(Convert.FromBase64String(buffer.Uri[(buffer.Uri.IndexOf(',') + 1)..]));
            else
                buffers.Add(File.ReadAllBytes(Path.Combine(directory, Uri.UnescapeDataString(buffer.Uri))));
        }
        return new GltfReader(document, buffers);
    }

    /// <summary>
    /// The accessor's components, flattened (count × components), as floats. Integer components
    /// are converted, scaled to 0..1 or -1..1 when the accessor is normalized.
    /// </summary>
    public float[] ReadFloats(int accessorIndex)
    {
        // A null accessor list throws here. An out-of-range index throws from the list indexer
        // instead.
        var accessor = Document.Accessors?[accessorIndex]
            ?? throw new InvalidDataException($"Accessor {accessorIndex} does not exist.");
        // Components per element; matrices count every cell, so MAT3 gives 9.
        int components = accessor.Type switch
        {
            "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, "MAT2" => 4, "MAT3" => 9, "MAT4" => 16,
            _ => throw new InvalidDataException($"Accessor {accessorIndex}: unknown type '{accessor.Type}'."),
        };
        int size = accessor.ComponentType switch
        {
            5120 or 5121 => 1, 5122 or 5123 => 2, 5125 or 5126 => 4,
            _ => throw new InvalidDataException($"Accessor {accessorIndex}: unknown component type {accessor.ComponentType}."),
        };
        // Sized count × components up front, so 10 VEC3 elements give 30 floats.
        var values = new float[accessor.Count * components];
        // An accessor with no buffer view is returned as all zeros.
        if (accessor.BufferView is not int viewIndex)
            return values;

        var view = Document.BufferViews![viewIndex];
        byte[] buffer = _buffers[view.Buffer];
        // With no usable ByteStride, elements are packed back to back; for example, a float VEC3
        // has a stride of 3 × 4 = 12 bytes.
        int stride = view.ByteStride is > 0 ? view.ByteStride.Value : components * size;
        int start = view.ByteOffset + accessor.ByteOffset;
        // Checks that the last element ends inside the buffer. For example, 10 float VEC3s from
        // offset 0 need 9 × 12 + 12 = 120 bytes.
        if (accessor.Count > 0 && start + (accessor.Count - 1) * stride + components * size > buffer.Length)
            throw new InvalidDataException($"Accessor {accessorIndex} reads past the end of its buffer.");
        for (int i = 0; i < accessor.Count; i++)
        {
            for (int c = 0; c < components; c++)
            {
                var at = buffer.AsSpan(start + i * stride + c * size);
                // Normalized signed values are divided by their largest positive value and clamped
                // at -1, so -128 / 127 becomes -1. Normalized unsigned values are divided by their
                // maximum, so byte 255 becomes 1. Code 5125 falls to the default arm and is read
                // as unsigned 32-bit, never normalized.
                values[i * components + c] = accessor.ComponentType switch
                {
                    5126 => BinaryPrimitives.ReadSingleLittleEndian(at),
                    5120 => accessor.Normalized ? MathF.Max((sbyte)at[0] / 127f, -1f) : (sbyte)at[0],
                    5121 => accessor.Normalized ? at[0] / 255f : at[0],
                    5122 => accessor.Normalized ? MathF.Max(BinaryPrimitives.ReadInt16LittleEndian(at) / 32767f, -1f) : BinaryPrimitives.ReadInt16LittleEndian(at),
                    5123 => accessor.Normalized ? BinaryPrimitives.ReadUInt16LittleEndian(at) / 65535f : BinaryPrimitives.ReadUInt16LittleEndian(at),
                    _ => BinaryPrimitives.ReadUInt32LittleEndian(at),
                };
            }
        }
        return values;
    }
}
