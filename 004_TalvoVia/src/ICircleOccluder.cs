namespace TalvoVia;

/// <summary>
/// Opaque circle obstacle with a radius, used to occlude against a dynamic entity.
/// </summary>
public interface ICircleOccluder
{
    /// <summary>
    /// Only a radius is exposed; the circle's center comes from the implementing object.
    /// </summary>
    float OccluderRadius { get; }
}
