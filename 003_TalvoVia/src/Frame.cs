namespace TalvoVia;

/// Decoded wire frame. Only the property matching <see cref="Type"/> is populated; the
/// rest hold their zero value. <see cref="Payload"/> carries the raw bytes of an
/// <see cref="FrameType.Bytes"/> frame.
public readonly struct Frame
{
    /// <summary>
    /// Every factory fills all eight fields, with zero values in the fields that do not match the
    /// type.
    /// </summary>
    private Frame(
        char code, FrameType type,
        char c, int i, float f, double d, string text, byte[] payload)
        => (Code, Type, CharValue, IntValue, FloatValue, DoubleValue, Text, Payload)
         = (code, type, c, i, f, d, text, payload);

    // NoPayload is used to avoid memory waste
    static readonly byte[] NoPayload = System.Array.Empty<byte>();

    /// <summary>Marker frame carrying no data past its header.</summary>
    public static Frame Empty(char code) => new(code, FrameType.Empty, '\0', 0, 0f, 0d, string.Empty, NoPayload);
    /// <summary>
    /// Factories never leave Text or Payload null; only default(Frame), which TryDecode returns on
    /// any non-Ok result, has them null.
    /// </summary>
    public static Frame OfChar(char code, char value) => new(code, FrameType.Char, value, 0, 0f, 0d, string.Empty, NoPayload);
    public static Frame OfInt(char code, int value) => new(code, FrameType.Int, '\0', value, 0f, 0d, string.Empty, NoPayload);
    public static Frame OfFloat(char code, float value) => new(code, FrameType.Float, '\0', 0, value, 0d, string.Empty, NoPayload);
    public static Frame OfDouble(char code, double value) => new(code, FrameType.Double, '\0', 0, 0f, value, string.Empty, NoPayload);
    public static Frame OfString(char code, string value) => new(code, FrameType.String, '\0', 0, 0f, 0d, value, NoPayload);
    /// <summary>Frame whose <see cref="Text"/> holds JSON.</summary>
    public static Frame OfObject(char code, string json) => new(code, FrameType.Object, '\0', 0, 0f, 0d, json, NoPayload);
    /// <summary>
    /// The array is stored as given, not copied, and a null argument becomes the shared empty
    /// array.
    /// </summary>
    public static Frame OfBytes(char code, byte[] payload) => new(code, FrameType.Bytes, '\0', 0, 0f, 0d, string.Empty, payload ?? NoPayload);

    /// <summary><see cref="Frame"/> message type identifier.</summary>
    public char Code { get; }

    /// <summary>Value type of the frame; controls which value property is meaningful.</summary>
    public FrameType Type { get; }
    /// <summary>Single-character message value.</summary>
    public char CharValue { get; }
    /// <summary>32-bit signed integer message value.</summary>
    public int IntValue { get; }
    /// <summary>Single-precision floating-point value.</summary>
    public float FloatValue { get; }
    /// <summary>Double-precision floating-point value.</summary>
    public double DoubleValue { get; }
    /// <summary>String message data</summary>
    public string Text { get; }
    /// <summary>Message byte array with the payload</summary>
    public byte[] Payload { get; }
}
