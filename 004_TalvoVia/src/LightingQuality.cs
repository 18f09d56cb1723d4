namespace TalvoVia;

/// <summary>A coarse quality preset selecting lighting feature and texture-cost levels.</summary>
public enum LightingQuality { Performance, Balanced, High, Ultra }
