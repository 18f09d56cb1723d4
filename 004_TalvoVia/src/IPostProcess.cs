using SFML.Graphics;

namespace TalvoVia;

/// <summary>
/// A post-processing pass, e.g. bloom or radial blur, that receives the composited scene
/// texture and the target to render into.
/// </summary>
public interface IPostProcess
{
    /// <summary>
    /// Applies the effect by reading <paramref name="scene"/> (the composited scene) and
    /// rendering its output to <paramref name="output"/>.
    /// </summary>
    void Apply(RenderTarget output, Texture scene);
}
