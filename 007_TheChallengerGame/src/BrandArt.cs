/*
 * Draws two cached images fitted and centred inside a given rectangle. Each sprite loads on its
 * first draw and is reused after that; both entry points pass their cache field by ref to one
 * shared helper.
 */
using SFML.Graphics;
using TalvoVia;
using SFML.System;

namespace TheChallenger.Game;

/// <summary>Lazily loaded presentation art shared by the shell and the match.</summary>
internal static class BrandArt
{
    private static Sprite? _logo;
    private static Sprite? _scene;

    internal static void Logo(RenderTarget target, FloatRect bounds) =>
        Draw(target, ref _logo, "brand-lockup.png", bounds, Color.White);

    internal static void Scene(RenderTarget target, FloatRect bounds, byte alpha = 255) =>
        Draw(target, ref _scene, "brand-scene.png", bounds, new Color(255, 255, 255, alpha));

    private static void Draw(RenderTarget target, ref Sprite? sprite, string file, FloatRect bounds, Color color)
    {
        // Zero or negative bounds skip both the drawing and the first load.
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        if (sprite is null)
        {
            sprite = Global.GetSprite(file);
            sprite.Texture.Smooth = true;
            sprite.Texture.GenerateMipmap();
        }

        sprite.Texture.Smooth = true;
        // One scale for both axes fits the whole image; e.g. a 200x100 texture in a 400x400 box
        // scales by 2, leaving 400x200 centred with 100 above and below.
        float scale = MathF.Min(
            bounds.Width / sprite.Texture.Size.X,
            bounds.Height / sprite.Texture.Size.Y);
        // Origin is reset so Position is the top-left corner that the centring maths assumes.
        sprite.Origin = default;
        sprite.Position = new(
            bounds.Left + (bounds.Width - sprite.Texture.Size.X * scale) / 2,
            bounds.Top + (bounds.Height - sprite.Texture.Size.Y * scale) / 2);
        sprite.Scale = new(scale, scale);
        sprite.Color = color;
        target.Draw(sprite);
    }
}
