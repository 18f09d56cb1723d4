/*
 * GLSL fragment shaders held as C# raw string constants: a darkness overlay and a colored bleed
 * pass built from a light texture, a radial glow stamp with an optional world-space mask, and a
 * bright-pass plus a one-axis blur for bloom. Each reads its input through gl_TexCoord[0] and a
 * named sampler, so the C# side must set the listed uniforms before drawing.
 */
namespace TalvoVia;

internal static class LightingShaderSources
{
    /// <summary>
    /// Blurs the red channel with a nine-tap kernel three texels wide (weights 0.28 + 4×0.12 +
    /// 4×0.06 = 1.0), then turns low light into shadow alpha. The breathe factor swings between 1 −
    /// 2·pulseAmount and 1, so pulseAmount 0.2 gives 0.6 to 1.0. Light between about 0.12 and 0.18
    /// forms a boundary band that is tinted toward rimColor and gets 0.035 extra alpha.
    /// </summary>
    public const string Overlay = """
        uniform sampler2D texture;
        uniform float time;
        uniform float darkness;
        uniform float pulseAmount;
        uniform vec2 texel;
        uniform vec3 shadowColor;
        uniform vec3 rimColor;
        uniform float rimStrength;

        void main()
        {
            vec2 uv = gl_TexCoord[0].xy;
            vec2 spread = texel * 3.0;
            float light = texture2D(texture, uv).r * 0.28;
            light += texture2D(texture, uv + vec2(spread.x, 0.0)).r * 0.12;
            light += texture2D(texture, uv - vec2(spread.x, 0.0)).r * 0.12;
            light += texture2D(texture, uv + vec2(0.0, spread.y)).r * 0.12;
            light += texture2D(texture, uv - vec2(0.0, spread.y)).r * 0.12;
            light += texture2D(texture, uv + spread).r * 0.06;
            light += texture2D(texture, uv - spread).r * 0.06;
            light += texture2D(texture, uv + vec2(spread.x, -spread.y)).r * 0.06;
            light += texture2D(texture, uv + vec2(-spread.x, spread.y)).r * 0.06;
            float shadow = 1.0 - smoothstep(0.025, 0.78, light);
            float breathe = 1.0 - pulseAmount + pulseAmount * sin(time * 1.7);
            float boundary = smoothstep(0.035, 0.12, light)
                * (1.0 - smoothstep(0.18, 0.38, light));
            vec3 finalTint = mix(shadowColor, rimColor, boundary * rimStrength);
            float alpha = shadow * darkness * breathe + boundary * 0.035;
            gl_FragColor = vec4(finalTint, alpha);
        }
        """;

    /// <summary>
    /// Uses the same nine-tap kernel on RGB at 3.25 texels. Squaring keeps bright centers but fades
    /// weak edges: 0.5 becomes 0.25. Alpha is fixed at 1.
    /// </summary>
    public const string LightBleed = """
        uniform sampler2D texture;
        uniform float bleed;
        uniform vec2 texel;

        void main()
        {
            vec2 uv = gl_TexCoord[0].xy;
            vec2 spread = texel * 3.25;
            vec3 light = texture2D(texture, uv).rgb * 0.28;
            light += texture2D(texture, uv + vec2(spread.x, 0.0)).rgb * 0.12;
            light += texture2D(texture, uv - vec2(spread.x, 0.0)).rgb * 0.12;
            light += texture2D(texture, uv + vec2(0.0, spread.y)).rgb * 0.12;
            light += texture2D(texture, uv - vec2(0.0, spread.y)).rgb * 0.12;
            light += texture2D(texture, uv + spread).rgb * 0.06;
            light += texture2D(texture, uv - spread).rgb * 0.06;
            light += texture2D(texture, uv + vec2(spread.x, -spread.y)).rgb * 0.06;
            light += texture2D(texture, uv + vec2(-spread.x, spread.y)).rgb * 0.06;
            vec3 soft = light * light; // concentrate the glow near each light
            gl_FragColor = vec4(soft * bleed, 1.0);
        }
        """;

    /// <summary>
    /// Falloff is 1 near the quad center and 0 at distance 0.5 in UV, then squared. useMask is a
    /// float, so any value above 0.5 turns the mask on. For example, quadTopLeft (100,50), quadSize
    /// (64,64) and uv (0.5,0.5) give world (132,82), which is then mapped into mask UV.
    /// </summary>
    public const string GlowStamp = """
        uniform sampler2D mask;
        uniform vec2 quadTopLeft;
        uniform vec2 quadSize;
        uniform vec2 maskOrigin;
        uniform vec2 maskSizeInv;
        uniform vec4 glowColor;
        uniform float useMask;

        void main()
        {
            vec2 uv = gl_TexCoord[0].xy;
            float d = distance(uv, vec2(0.5));
            float falloff = 1.0 - smoothstep(0.02, 0.5, d);
            falloff *= falloff;
            float lit = 1.0;
            if (useMask > 0.5)
            {
                vec2 world = quadTopLeft + uv * quadSize;
                lit = texture2D(mask, (world - maskOrigin) * maskSizeInv).r;
            }
            gl_FragColor = vec4(glowColor.rgb, glowColor.a * falloff * lit);
        }
        """;

    /// <summary>
    /// Uses Rec. 601 luma. With threshold 0.8 and luma 0.9, k = 0.1/0.2 = 0.5. The max(0.0001)
    /// guard stops a division by zero when threshold is 1.
    /// </summary>
    public const string BloomBright = """
        uniform sampler2D texture;
        uniform float threshold;

        void main()
        {
            vec4 c = texture2D(texture, gl_TexCoord[0].xy);
            float luma = dot(c.rgb, vec3(0.299, 0.587, 0.114));
            float k = max(0.0, luma - threshold) / max(0.0001, 1.0 - threshold);
            gl_FragColor = vec4(c.rgb * k, 1.0);
        }
        """;

    /// <summary>
    /// A nine-tap Gaussian-like kernel whose weights sum to 1.0, applied along dir only. dir sets
    /// both the axis and the step size, so one pass blurs in one direction.
    /// </summary>
    public const string BloomBlur = """
        uniform sampler2D texture;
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
        }
        """;
}
