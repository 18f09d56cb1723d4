namespace CrossBone.Core.Serialization;

/// <summary>A project's clips sampled at a fixed rate into per-bone local transforms (GltfExporter's input).</summary>
public sealed class BakedDocument
{
    public int Version { get; set; } = 1;
    public int Fps { get; set; } = 30;

    /// <summary>Bone names, parents first; every frame holds each of them.</summary>
    public List<string> Bones { get; set; } = [];

    public List<BakedClip> Clips { get; set; } = [];
}

public sealed class BakedClip
{
    public string Name { get; set; } = string.Empty;
    public bool Loop { get; set; }
    public float Duration { get; set; }
    public Dictionary<string, float>? Events { get; set; }
    public List<BakedFrame> Frames { get; set; } = [];
}

public sealed class BakedFrame
{
    public float Seconds { get; set; }

    /// <summary>Bone name → local [tx, ty, tz, qx, qy, qz, qw].</summary>
    public Dictionary<string, float[]> Local { get; set; } = new();
}
