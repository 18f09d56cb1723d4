using SFML.Graphics;
using SFML.Graphics.Glsl;
using SFML.System;

namespace TalvoVia;

/// <summary>
/// A reusable rendering recipe: an optional shader plus a <see cref="BlendPreset"/>.
/// The <c>Set</c> overloads forward uniforms to <see cref="Shader"/> and do nothing
/// while it is null; each returns the same material for chaining.
/// </summary>
public sealed class Material
{
    /// <summary>The blend preset applied at draw time.</summary>
    public BlendPreset Blend { get; set; }

    /// <summary>Optional shader program; may be null.</summary>
    public Shader? Shader { get; set; }

    /// <summary>An empty recipe: no shader and the default blend preset.</summary>
    public Material() { }

    /// <summary>
    /// Blend defaults to Alpha here, while the parameterless constructor leaves Blend at its enum
    /// default.
    /// </summary>
    public Material(Shader? shader, BlendPreset blend = BlendPreset.Alpha)
    {
        Shader = shader;
        Blend = blend;
    }

    /// <summary>Set a float uniform on the wrapped <see cref="Shader"/> (no-op when null). Returns this.</summary>
    public Material Set(string name, float value)
    {
        // The null-conditional call makes every Set a no-op without a shader, so chained calls on
        // a shaderless material do not throw.
        Shader?.SetUniform(name, value);
        return this;
    }

    /// <summary>Set a colour uniform on the wrapped <see cref="Shader"/> (no-op when null). Returns this.</summary>
    public Material Set(string name, Color color)
    {
        // The colour becomes a four-component vector for the shader uniform.
        Shader?.SetUniform(name, new Vec4(color));
        return this;
    }

    /// <summary>Set a 2-component vector uniform on the wrapped <see cref="Shader"/> (no-op when null). Returns this.</summary>
    public Material Set(string name, Vector2f value)
    {
        Shader?.SetUniform(name, new Vec2(value.X, value.Y));
        return this;
    }
}
