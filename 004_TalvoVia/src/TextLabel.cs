using SFML.Graphics;
using SFML.System;

namespace TalvoVia;

/// <summary>A font file in the fonts folder of <see cref="Assets.Root"/>; it loads on first use.</summary>
public sealed class FontAsset
{
    private readonly string fileName;
    private Font? font;

    public FontAsset(string fileName) => this.fileName = fileName;

    /// <summary>The loaded font; a missing file throws, naming the path.</summary>
    internal Font Font
    {
        get
        {
            if (font is null)
            {
                var path = Assets.PathOf(Assets.FontsFolderName, fileName);
                if (!File.Exists(path))
                {
                    throw new FileNotFoundException($"Font not found: {path}", path);
                }

                font = new Font(path);
            }

            return font;
        }
    }
}

/// <summary>A line of text in a <see cref="FontAsset"/>, drawn into the game's current target.</summary>
public sealed class TextLabel
{
    private readonly Text text;

    public TextLabel(FontAsset font, uint characterSize)
    {
        text = new Text { Font = font.Font, CharacterSize = characterSize, FillColor = Color.White };
    }

    public string Value
    {
        get => text.DisplayedString;
        set => text.DisplayedString = value ?? "";
    }

    public Color Color
    {
        get => text.FillColor;
        set => text.FillColor = value;
    }

    public Color OutlineColor
    {
        get => text.OutlineColor;
        set => text.OutlineColor = value;
    }

    public float OutlineThickness
    {
        get => text.OutlineThickness;
        set => text.OutlineThickness = value;
    }

    public Vector2f Position
    {
        get => text.Position;
        set => text.Position = value;
    }

    public Vector2f Scale
    {
        get => text.Scale;
        set => text.Scale = value;
    }

    public uint CharacterSize
    {
        get => text.CharacterSize;
        set => text.CharacterSize = value;
    }

    public FloatRect GlobalBounds => text.GetGlobalBounds();

    /// <summary>Draws into <see cref="Game.Target"/> under its current view (world in Draw, GUI in DrawGUI).</summary>
    public void Draw() => Game.ActiveGame!.Target.Draw(text);
}
