namespace TalvoVia;

/// <summary>Common fixed-function SFML blend mode presets.</summary>
public enum BlendPreset { Alpha, Add, Multiply, None }
