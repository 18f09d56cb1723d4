using System;
using SFML.Graphics;
using SFML.System;

namespace TalvoVia;

/// <summary>
/// Screen-wide bloom: the scene with its bright areas blurred into a soft glow added on top. The
/// classic effect is threshold → blur → add.
///
/// The bright extract runs at half resolution, then a separable 9-tap blur runs horizontally and
/// vertically; <see cref="Spread"/> multiplies the tap offsets for a wider or tighter glow.
///
/// This is a sample post process. Copy it and swap the shaders for your own effect.
/// </summary>
public class Bloom : IPostProcess, IDisposable
{
    private uint width;
    private uint height;
    private RenderTexture? bright;     // thresholded extract, half size
    private RenderTexture? blurA;      // horizontal blur target
    private RenderTexture? blurB;      // vertical blur target (the bloom texture)
    private Sprite? sceneSprite;
    private Sprite? brightSprite;
    private Sprite? blurASprite;
    private Sprite? bloomSprite;
    private Texture? boundScene;       // the scene sprite above is retargeted only when this changes
    /// <summary>
    /// Both flags are cleared in Dispose, so the uniforms are bound again after the shaders are
    /// re-resolved.
    /// </summary>
    private bool brightBound;          // the "texture" uniforms bind once, not per frame:
    private bool blurBound;            // the CurrentTexture sentinel always denotes that one texture
    private Shader? brightShaderCache;
    private Shader? blurShaderCache;
    private bool shadersResolved;

    private float threshold = 0.55f;
    private float spread = 1.5f;
    private float strength = 0.65f;

    /// <summary>Luminance (0..1) above which a pixel starts to bloom. Default 0.55.</summary>
    public float Threshold
    {
        get => this.threshold;
        set => this.threshold = Math.Clamp(value, 0f, 1f);
    }

    /// <summary>Blur tap spacing in half-resolution pixels. Default 1.5.</summary>
    public float Spread
    {
        get => this.spread;
        set => this.spread = Math.Clamp(value, 0f, 8f);
    }

    /// <summary>How strongly the glow is added back over the scene (additively). Default 0.65.</summary>
    public float Strength
    {
        get => this.strength;
        set => this.strength = Math.Clamp(value, 0f, 4f);
    }

    /// <inheritdoc />
    public virtual void Apply(RenderTarget output, Texture scene)
    {
        // Sprites, targets and shaders are cached: a resize reallocates the targets and a new scene
        // texture only retargets the scene sprite.
        this.EnsureSceneSprite(scene);
        // The plain scene is drawn first, so every early return below still shows the scene, only
        // without glow.
        output.Draw(this.sceneSprite);

        // Resolution is attempted once; a null result is cached too, and bloom stays off until
        // Dispose resets the flag.
        if (!this.shadersResolved)
        {
            this.brightShaderCache = Shaders.GetFragmentFromSource("bloom.bright", BrightSource);
            this.blurShaderCache = Shaders.GetFragmentFromSource("bloom.blur", BlurSource);
            this.shadersResolved = true;
        }

        Shader? bright = this.brightShaderCache;
        Shader? blur = this.blurShaderCache;
        if (bright is null || blur is null || !this.EnsureTargets(scene.Size.X, scene.Size.Y))
        {
            return; // No shader or render texture support: the scene draw above still ships.
        }

        if (!this.brightBound)
        {
            bright.SetUniform("texture", Shader.CurrentTexture);
            this.brightBound = true;
        }

        if (!this.blurBound)
        {
            blur.SetUniform("texture", Shader.CurrentTexture);
            this.blurBound = true;
        }

        // Blur tap offsets are normalized by the half-size extract's extent.
        uint extractW = this.bright!.Size.X;
        uint extractH = this.bright.Size.Y;

        // 1. Scene at half size, bright areas only.
        bright.SetUniform("threshold", this.Threshold);
        // Drawing at 0.5 scale fills the half-size target exactly; a 1280x720 scene lands in
        // 640x360.
        this.sceneSprite.Scale = new Vector2f(0.5f, 0.5f);
        this.bright.Clear(Color.Black);
        this.bright.Draw(this.sceneSprite, new RenderStates(bright));
        this.bright.Display();
        // The scale is restored so the next Apply draws the scene to output at full size.
        this.sceneSprite.Scale = new Vector2f(1f, 1f);

        // 2. Horizontal blur, then vertical (same blur shader, swapped direction).
        blur.SetUniform("dir", new Glsl.Vec2(this.Spread / extractW, 0f));
        this.blurA!.Clear(Color.Black);
        this.blurA.Draw(this.brightSprite!, new RenderStates(blur));
        this.blurA.Display();

        // The vertical pass reads blurA, the horizontal result, so the two passes together make a
        // 2D blur.
        blur.SetUniform("dir", new Glsl.Vec2(0f, this.Spread / extractH));
        this.blurB!.Clear(Color.Black);
        this.blurB.Draw(this.blurASprite!, new RenderStates(blur));
        this.blurB.Display();

        // 3. Add the glow back.
        byte alpha = (byte)Math.Clamp(this.Strength * 255f, 0f, 255f);
        this.bloomSprite!.Color = new Color(255, 255, 255, alpha);
        // Additive blending only brightens, so black areas of the blur leave the scene unchanged.
        output.Draw(this.bloomSprite, new RenderStates(BlendMode.Add));
    }

    private void EnsureSceneSprite(Texture scene)
    {
        // Compared by reference: a different Texture object at the same size still gets a new
        // sprite.
        if (this.sceneSprite is not null && ReferenceEquals(this.boundScene, scene))
        {
            return;
        }

        this.sceneSprite?.Dispose();
        this.sceneSprite = new Sprite(scene);
        this.boundScene = scene;
    }

    private bool EnsureTargets(uint w, uint h)
    {
        // bright being non-null stands for all three targets, since they are created together and
        // a failure disposes all of them.
        if (this.bright is not null && this.width == w && this.height == h)
        {
            return true;
        }

        // Max keeps a 1-pixel scene from asking for a zero-size render texture; a width of 1 gives
        // a half of 1.
        uint half = Math.Max(1u, w / 2);
        uint halfH = Math.Max(1u, h / 2);
        try
        {
            this.DisposeTargets();
            this.bright = new RenderTexture(half, halfH) { Smooth = true };
            this.blurA = new RenderTexture(half, halfH) { Smooth = true };
            this.blurB = new RenderTexture(half, halfH) { Smooth = true };
            this.brightSprite = new Sprite(this.bright.Texture);
            this.blurASprite = new Sprite(this.blurA.Texture);
            // The 2x scale stretches the half-size bloom back over the full-size scene.
            this.bloomSprite = new Sprite(this.blurB.Texture) { Scale = new Vector2f(2f, 2f) };
            // The stored size is the full scene size, not the half size, so the next call with the
            // same scene matches.
            this.width = w;
            this.height = h;
            return true;
        }
        catch (Exception ex)
        {
            // Degrade like every other GPU consumer: the effect is gone, the game is not.
            Log.Warn($"Bloom disabled (render texture unavailable): {ex.Message}");
            // Leaves every target null, so the next Apply tries to allocate again instead of using
            // a partial set.
            this.DisposeTargets();
            return false;
        }
    }

    private void DisposeTargets()
    {
        // The draw sprites borrow the targets' textures, so they go first, ahead of the targets.
        // sceneSprite is not touched here: its texture is the caller's scene.
        this.brightSprite?.Dispose();
        this.blurASprite?.Dispose();
        this.bloomSprite?.Dispose();
        this.bright?.Dispose();
        this.blurA?.Dispose();
        this.blurB?.Dispose();
        // Fields are nulled so repeated Dispose calls and later EnsureTargets never touch disposed
        // objects.
        this.brightSprite = this.blurASprite = this.bloomSprite = null;
        this.bright = this.blurA = this.blurB = null;
        this.width = this.height = 0;
    }

    /// <summary>Releases the render targets and sprites. Safe to call repeatedly.</summary>
    public void Dispose()
    {
        this.DisposeTargets();
        this.sceneSprite?.Dispose();
        this.sceneSprite = null;

        // Force re-resolution on next Apply; the cache otherwise outlives the targets.
        this.brightShaderCache = this.blurShaderCache = null;
        this.shadersResolved = false;
        this.brightBound = this.blurBound = false;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// k scales brightness above the threshold into 0..1; the 0.0001 floor avoids dividing by zero
    /// when Threshold is 1.
    /// </summary>
    private const string BrightSource = @"uniform sampler2D texture;
uniform float threshold;

void main()
{
    vec4 c = texture2D(texture, gl_TexCoord[0].xy);
    float luma = dot(c.rgb, vec3(0.299, 0.587, 0.114));
    float k = max(0.0, luma - threshold) / max(0.0001, 1.0 - threshold);
    gl_FragColor = vec4(c.rgb * k, 1.0);
}";

    /// <summary>
    /// The nine weights sum to 1.0, so a uniform region keeps its brightness through each pass.
    /// </summary>
    private const string BlurSource = @"uniform sampler2D texture;
uniform vec2 dir;

void main()
{
    vec2 uv = gl_TexCoord[0].xy;
    vec3 sum = vec3(0.0);
    sum += texture2D(texture, uv - dir * 4.0).rgb * 0.05;
    sum += texture2D(texture, uv - dir * 3.0).rgb * 0.09;
    sum += texture2D(texture, uv - dir * 2.0).rgb * 0.12;
    sum += texture2D(texture, uv - dir * 1.0).rgb * 0.15;
    sum += texture2D(texture, uv).rgb             * 0.18;
    sum += texture2D(texture, uv + dir * 1.0).rgb * 0.15;
    sum += texture2D(texture, uv + dir * 2.0).rgb * 0.12;
    sum += texture2D(texture, uv + dir * 3.0).rgb * 0.09;
    sum += texture2D(texture, uv + dir * 4.0).rgb * 0.05;
    gl_FragColor = vec4(sum, 1.0);
}";
}
