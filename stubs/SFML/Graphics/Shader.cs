// The project's own thin binding over CSFML 2.5: sfShader (Graphics/Shader.h) with the uniform setters the callers use.
using System.Runtime.InteropServices;
using SFML.Graphics.Glsl;

namespace SFML.Graphics;

public sealed class Shader : IDisposable
{
    /// <summary>Marker type: a sampler uniform bound to the texture of the object being drawn.</summary>
    public sealed class CurrentTextureType
    {
        internal CurrentTextureType() { }
    }

    public static readonly CurrentTextureType CurrentTexture = new();

    // Texture uniforms keep a pointer to the texture, so the texture is kept alive with the shader.
    private readonly Dictionary<string, Texture> textures = new();

    internal IntPtr CPointer { get; private set; }

    private Shader(IntPtr pointer) => CPointer = pointer;

    /// <summary>Compiles shader sources; stages passed as null are left out.</summary>
    public static Shader FromString(string? vertexShader, string? geometryShader, string? fragmentShader) =>
        new(Native.Check(sfShader_createFromMemory(vertexShader, geometryShader, fragmentShader), "a shader (compile or link failed, or shaders are unavailable)"));

    /// <summary>Whether the GL driver runs shaders (needs a GL context: a window or render texture made first).</summary>
    public static bool IsAvailable => sfShader_isAvailable();

    public void SetUniform(string name, float x) => sfShader_setFloatUniform(CPointer, name, x);
    public void SetUniform(string name, Vec2 vector) => sfShader_setVec2Uniform(CPointer, name, vector);
    public void SetUniform(string name, Vec3 vector) => sfShader_setVec3Uniform(CPointer, name, vector);
    public void SetUniform(string name, Vec4 vector) => sfShader_setVec4Uniform(CPointer, name, vector);

    public void SetUniform(string name, Texture texture)
    {
        textures[name] = texture;
        sfShader_setTextureUniform(CPointer, name, texture.CPointer);
    }

    public void SetUniform(string name, CurrentTextureType current) => sfShader_setCurrentTextureUniform(CPointer, name);

    public void Dispose()
    {
        if (CPointer != IntPtr.Zero) sfShader_destroy(CPointer);
        CPointer = IntPtr.Zero;
        textures.Clear();
    }

    [DllImport(Native.GraphicsLib)] private static extern IntPtr sfShader_createFromMemory(string? vertexShader, string? geometryShader, string? fragmentShader);
    [DllImport(Native.GraphicsLib)] private static extern void sfShader_destroy(IntPtr shader);
    [DllImport(Native.GraphicsLib)] private static extern bool sfShader_isAvailable();
    [DllImport(Native.GraphicsLib)] private static extern void sfShader_setFloatUniform(IntPtr shader, string name, float x);
    [DllImport(Native.GraphicsLib)] private static extern void sfShader_setVec2Uniform(IntPtr shader, string name, Vec2 vector);
    [DllImport(Native.GraphicsLib)] private static extern void sfShader_setVec3Uniform(IntPtr shader, string name, Vec3 vector);
    [DllImport(Native.GraphicsLib)] private static extern void sfShader_setVec4Uniform(IntPtr shader, string name, Vec4 vector);
    [DllImport(Native.GraphicsLib)] private static extern void sfShader_setTextureUniform(IntPtr shader, string name, IntPtr texture);
    [DllImport(Native.GraphicsLib)] private static extern void sfShader_setCurrentTextureUniform(IntPtr shader, string name);
}
