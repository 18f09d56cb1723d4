using System;
using System.Linq;
using LufulusOnline.Simulation.Snapshot;

namespace TheChallenger.Match;

/// <summary>
/// One active authoritative skill cast the client renders, built from the
/// snapshot's skill-cast state.
/// </summary>
/// <param name="Id">The authoritative cast id.</param>
/// <param name="CasterId">The casting entity's id.</param>
/// <param name="SkillId">The cast skill's id, for data lookups.</param>
/// <param name="X">The world-X centre the marker draws at (the aim point for ground
/// AoE; the move destination for a charge).</param>
/// <param name="Z">The world-Z counterpart.</param>
/// <param name="DirectionX">The charge direction's unit world-X (0 for non-moving).</param>
/// <param name="DirectionZ">The charge direction's unit world-Z (0 for non-moving).</param>
/// <param name="Radius">The snapped effect radius in metres (zone radius, or charge
/// half-width) -> marker size.</param>
/// <param name="StartTick">First tick the cast is active.</param>
/// <param name="HitTick">Tick the impact fires.</param>
/// <param name="EndTick">Last tick the cast lingers.</param>
public sealed record ArenaSkillVisual(
    int Id,
    int CasterId,
    int SkillId,
    float X,
    float Z,
    float DirectionX,
    float DirectionZ,
    float Radius,
    int StartTick,
    int HitTick,
    int EndTick)
{
    /// <summary>
    /// Builds the visuals for every active cast in a snapshot's skill-cast state.
    /// </summary>
    public static ArenaSkillVisual[] From(WorldStateSnapshot? snapshot)
    {
        // A null snapshot short-circuits the whole chain, so callers always get an array, never
        // null, and can iterate without a check. Otherwise each cast maps field-for-field in the
        // snapshot's own order, with TargetX/TargetZ becoming the marker centre and CasterEntityId
        // becoming CasterId. An empty cast list yields a zero-length array.
        return snapshot?.SkillCastState.Casts
            .Select(static c => new ArenaSkillVisual(
                c.CastId,
                c.CasterEntityId,
                c.SkillId,
                c.TargetX,
                c.TargetZ,
                c.DirectionX,
                c.DirectionZ,
                c.Radius,
                c.StartTick,
                c.HitTick,
                c.EndTick))
            .ToArray() ?? Array.Empty<ArenaSkillVisual>();
    }
}
