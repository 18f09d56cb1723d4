/*
 * Builds one binary buffer for a glTF asset. Each Add*Accessor call encodes its values into bytes
 * and hands them to AddView, which pads the shared stream to a 4-byte boundary, appends the bytes
 * and records a view; the caller gets back the new accessor's index. Views and accessors are
 * numbered in call order, so indices returned earlier stay valid as more data is added. Commit
 * copies the collected views and accessors onto a GltfDocument, together with one buffer sized to
 * the stream. ToGlb and ToGltfWithBin both call Commit first, so every accessor must be added
 * before either output method is called.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace CrossBone.Core.Interop.Gltf;

/// <summary>
/// Accumulates binary buffer views + accessors and serialises a GLB.
/// Keeps the layout policy (4-byte alignment) in one place.
/// </summary>
public sealed class GltfBinaryWriter
{
    /// <summary>
    /// Single backing store for every view; it only grows, so view offsets recorded earlier never
    /// move.
    /// </summary>
    private readonly MemoryStream _bin = new();
    /// <summary>
    /// A view's or accessor's position in these lists is the index returned to callers and stored
    /// in accessors, primitives and samplers.
    /// </summary>
    private readonly List<GltfBufferView> _views = new();
    private readonly List<GltfAccessor> _accessors = new();

    public IReadOnlyList<GltfBufferView> Views => _views;
    public IReadOnlyList<GltfAccessor> Accessors => _accessors;

    /// <summary>Appends a float accessor and returns its index. <c>type</c> is the
    /// accessor type ("VEC3", "SCALAR", "MAT4", ...), <c>values</c> holds the flattened components.</summary>
    public int AddFloatAccessor(ReadOnlySpan<float> values, string type, int? target = null, bool withMinMax = true)
    {
        // ComponentsOf both rejects unknown types and gives the stride; e.g. nine values as VEC3
        // pass 9 % 3 == 0 and give count 3.
        var components = ComponentsOf(type);
        if (values.Length % components != 0) throw new ArgumentException($"Value count {values.Length} is not a multiple of {type}'s {components} components.");
        var count = values.Length / components;

        float[]? min = null, max = null;
        // Min and max are kept per component, which is picked by i % components; e.g. VEC3 values
        // 1,5,2,3,0,4 give min 1,0,2 and max 3,5,4. With zero elements both stay null rather than
        // holding infinities.
        if (withMinMax && count > 0)
        {
            min = new float[components]; max = new float[components];
            Array.Fill(min, float.PositiveInfinity);
            Array.Fill(max, float.NegativeInfinity);
            for (var i = 0; i < values.Length; i++)
            {
                var c = i % components;
                if (values[i] < min[c]) min[c] = values[i];
                if (values[i] > max[c]) max[c] = values[i];
            }
        }

        var view = AddView(MemoryMarshalBytes(values), target);
        _accessors.Add(new GltfAccessor
        {
            BufferView = view,
            ComponentType = 5126, // FLOAT
            Count = count,
            Type = type,
            Min = min,
            Max = max,
        });
        // Accessors are only ever appended, so the last index is the one just added.
        return _accessors.Count - 1;
    }

    /// <summary>Appends an unsigned-short accessor (used for joint indices).
    /// </summary>
    public int AddUShortAccessor(ReadOnlySpan<ushort> values, string type, int? target = null)
    {
        var components = ComponentsOf(type);
        // Each value takes two bytes, and count is values.Length / components, so callers pass
        // whole tuples, e.g. VEC4 joints in groups of four.
        var bytes = new byte[values.Length * sizeof(ushort)];
        for (var i = 0; i < values.Length; i++)
            BitConverter.TryWriteBytes(bytes.AsSpan(i * 2, sizeof(ushort)), values[i]);
        var view = AddView(bytes, target);
        _accessors.Add(new GltfAccessor
        {
            BufferView = view,
            ComponentType = 5123, // UNSIGNED_SHORT
            Count = values.Length / components,
            Type = type,
        });
        return _accessors.Count - 1;
    }

    /// <summary>Appends a raw unsigned-int triangle index accessor.</summary>
    public int AddUIntAccessor(ReadOnlySpan<uint> values, int? target = null)
    {
        // The type is fixed to SCALAR, so count equals the number of indices passed.
        var bytes = new byte[values.Length * sizeof(uint)];
        for (var i = 0; i < values.Length; i++)
            BitConverter.TryWriteBytes(bytes.AsSpan(i * 4, 4), values[i]);
        var view = AddView(bytes, target);
        _accessors.Add(new GltfAccessor
        {
            BufferView = view,
            ComponentType = 5125, // UNSIGNED_INT
            Count = values.Length,
            Type = "SCALAR",
        });
        return _accessors.Count - 1;
    }

    /// <summary>Appends a float MAT4 accessor (used for inverseBindMatrices).</summary>
    public int AddMat4Accessor(ReadOnlySpan<float> values)
    {
        // The check keeps Count a whole number of matrices; 32 floats make two.
        if (values.Length % 16 != 0) throw new ArgumentException("MAT4 accessor length must be a multiple of 16 floats.");
        var view = AddView(MemoryMarshalBytes(values), null);
        _accessors.Add(new GltfAccessor
        {
            BufferView = view,
            ComponentType = 5126, // FLOAT
            Count = values.Length / 16,
            Type = "MAT4",
        });
        return _accessors.Count - 1;
    }

    /// <summary>Attaches the accumulated views / accessors / single buffer to the
    /// document.</summary>
    public void Commit(GltfDocument document)
    {
        // Copies of the lists are handed over, so accessors added after Commit reach the document
        // only when Commit runs again.
        document.BufferViews = new List<GltfBufferView>(_views);
        document.Accessors = new List<GltfAccessor>(_accessors);
        // ByteLength is the unpadded stream length; the chunk padding added in ToGlb is not
        // counted here.
        document.Buffers = new List<GltfBuffer> { new() { ByteLength = (int)_bin.Length } };
    }

    /// <summary>Serialises the committed document as an embedded-buffer GLB.</summary>
    public byte[] ToGlb(GltfDocument document)
    {
        Commit(document);
        var json = JsonSerializer.SerializeToUtf8Bytes(document, GltfDocument.SerializerOptions);
        // Pad4 rounds up to a multiple of 4, e.g. a 13-byte JSON chunk is given a length of 16.
        var jsonPadded = Pad4(json.Length);
        var binBytes = _bin.ToArray();
        var binPadded = Pad4(binBytes.Length);

        // A 12-byte file header plus an 8-byte header per chunk; e.g. 13 bytes of JSON and 100 of
        // binary give 12 + 8 + 16 + 8 + 100 = 144.
        var totalSize = 12 + 8 + jsonPadded + 8 + binPadded;
        using var output = new MemoryStream(totalSize);
        using var writer = new BinaryWriter(output, Encoding.UTF8, leaveOpen: true);
        writer.Write(0x46546C67u); // "glTF"
        // Container version 2, then the total length, then the JSON chunk's padded length and
        // type.
        writer.Write(2u);
        writer.Write((uint)totalSize);
        writer.Write((uint)jsonPadded);
        writer.Write(0x4E4F534Au); // "JSON"
        writer.Write(json);
        // The JSON chunk is padded with spaces so it still parses as JSON; the binary chunk below
        // is padded with zero bytes instead.
        for (var i = json.Length; i < jsonPadded; i++) writer.Write((byte)0x20);

        writer.Write((uint)binPadded);
        writer.Write(0x004E4942u); // "BIN\0"
        writer.Write(binBytes);
        for (var i = binBytes.Length; i < binPadded; i++) writer.Write((byte)0x00);
        writer.Flush();
        return output.ToArray();
    }

    /// <summary>Serialises the committed document as JSON (<c>*.gltf</c>) with its
    /// buffer carried as an external URI.</summary>
    public (string Json, byte[] Bin) ToGltfWithBin(GltfDocument document, string binUri)
    {
        Commit(document);
        // Uri is set after Commit because Commit replaces the Buffers list with a fresh single
        // buffer.
        document.Buffers[0].Uri = binUri;
        var json = JsonSerializer.Serialize(document, GltfDocument.SerializerOptions);
        return (json, _bin.ToArray());
    }

    private int AddView(ReadOnlySpan<byte> bytes, int? target)
    {
        // Align to 4 before appending so the next accessor sees an aligned offset.
        while (_bin.Length % 4 != 0) _bin.WriteByte(0x00);
        // Offset is read after padding; e.g. after a 6-byte ushort view the stream is padded to 8
        // and the next view starts at 8. ByteLength excludes that padding.
        var offset = (int)_bin.Length;
        _bin.Write(bytes);
        _views.Add(new GltfBufferView
        {
            Buffer = 0,
            ByteOffset = offset,
            ByteLength = bytes.Length,
            Target = target,
        });
        return _views.Count - 1;
    }

    private static byte[] MemoryMarshalBytes(ReadOnlySpan<float> values)
    {
        // Writes each float's four bytes with BitConverter, in the platform's byte order.
        var bytes = new byte[values.Length * sizeof(float)];
        for (var i = 0; i < values.Length; i++)
            BitConverter.TryWriteBytes(bytes.AsSpan(i * sizeof(float), sizeof(float)), values[i]);
        return bytes;
    }

    private static int ComponentsOf(string type) => type switch
    {
        "SCALAR" => 1,
        "VEC2" => 2,
        "VEC3" => 3,
        "VEC4" => 4,
        "MAT4" => 16,
        _ => throw new ArgumentException($"Unsupported accessor type '{type}'."),
    };

    /// <summary>
    /// Adding 3 and clearing the low two bits rounds up: 16 stays 16, 17 becomes 20.
    /// </summary>
    private static int Pad4(int length) => (length + 3) & ~3;
}
