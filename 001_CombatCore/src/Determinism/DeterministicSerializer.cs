using System.Buffers.Binary;

namespace CombatCore.Determinism;

/// <summary>
/// A component with a fixed-size, platform-independent byte form (for lockstep replay).
/// </summary>
public interface IDeterministicSerializable
{
    void Serialize(Span<byte> buffer, ref int offset);

    void Deserialize(ReadOnlySpan<byte> buffer, ref int offset);

    int GetSerializedSize();
}

/// <summary>
/// Little-endian primitive writes and reads that advance <c>offset</c> by the value's size
/// (byte 1, int 4, float 4 as its IEEE bits).
/// </summary>
public static class DeterministicSerializer
{
    public static void WriteByte(Span<byte> buffer, ref int offset, byte value)
    {
        buffer[offset] = value;
        offset += 1;
    }

    public static void WriteInt32(Span<byte> buffer, ref int offset, int value)
    {
        BinaryPrimitives.WriteInt32LittleEndian(buffer.Slice(offset, 4), value);
        offset += 4;
    }

    public static void WriteSingle(Span<byte> buffer, ref int offset, float value)
    {
        BinaryPrimitives.WriteSingleLittleEndian(buffer.Slice(offset, 4), value);
        offset += 4;
    }

    public static byte ReadByte(ReadOnlySpan<byte> buffer, ref int offset)
    {
        byte value = buffer[offset];
        offset += 1;
        return value;
    }

    public static int ReadInt32(ReadOnlySpan<byte> buffer, ref int offset)
    {
        int value = BinaryPrimitives.ReadInt32LittleEndian(buffer.Slice(offset, 4));
        offset += 4;
        return value;
    }

    public static float ReadSingle(ReadOnlySpan<byte> buffer, ref int offset)
    {
        float value = BinaryPrimitives.ReadSingleLittleEndian(buffer.Slice(offset, 4));
        offset += 4;
        return value;
    }
}
