namespace TalvoVia;

/// <summary>UI layout scale rules.</summary>
public enum UiScaleMode { Pixel, Fit, Expand }
