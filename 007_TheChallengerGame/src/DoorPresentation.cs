using System;
using System.Collections.Generic;
using LufulusOnline.Simulation.World;
using SFML.Graphics;
using Stride.Core.Mathematics;
using TheChallenger.Match;

namespace TheChallenger.Game
{
    /// <summary>
    /// Two leaves of stone, each hinged at one post and swinging open.
    ///
    /// Per-tick angle and motion are simulation state. This class only keeps the
    /// once-per-tick step guard and forwards to the shared advancer.
    /// </summary>
    public sealed class DoorPresentation
    {
        /// <summary>
        /// Null until the first Update, which then advances by exactly one tick.
        /// </summary>
        private int? _lastTick;

        public DoorPresentation(DoorDefinition definition) => Definition = definition;

        public DoorDefinition Definition { get; }

        public ArenaGateState State { get; private set; }

        /// <summary>
        /// Advance the gate by the ticks elapsed since the last call (at most 10);
        /// re-rendered frames of the same tick do not advance it.
        /// </summary>
        public void Update(int tick, IReadOnlyList<Vector2> probes)
        {
            // Repeated frames of the same tick, or a tick that goes backwards, give 0 and do not
            // advance the gate. A long stall is capped at 10 ticks, so the gate cannot jump far in
            // one call.
            var backlog = _lastTick is not null ? Math.Clamp(tick - _lastTick.Value, 0, 10) : 1;
            _lastTick = tick;
            var definition = Definition;
            // Advance takes the definition by ref, so it is given a local copy instead of the
            // property.
            State = ArenaGateRuntime.Advance(State, ref definition, probes, backlog, ArenaSimulation.TickRate);
        }

        /// <summary>
        /// One leaf as a world-space slab: centred at its hinge's half-offset along the
        /// wall, with its half depth and its rotation in degrees from the gate's angle.
        /// </summary>
        public (float cx, float cz, float halfDepth, float rotation) Leaf(bool right)
        {
            var length = Definition.SpansX ? Definition.Size.X : Definition.Size.Z;
            var sign = right ? 1f : -1f;
            var state = State;
            // The resolved angle is in radians and is converted to degrees for the sprite
            // rotation.
            var angle = ArenaGateRuntime.ResolveLeafAngle(ref state) * 180f / MathF.PI;
            // Gates that do not span X are turned 90°. The right leaf is mirrored as 180 - angle,
            // so both leaves open outwards from the centre.
            var rotation = (Definition.SpansX ? 0f : 90f) + (right ? 180f - angle : angle);
            var cx = Definition.Center.X + (Definition.SpansX ? sign * length * 0.5f : 0f);
            var cz = Definition.Center.Z + (Definition.SpansX ? 0f : sign * length * 0.5f);
            // The slab is at least 0.2 deep. The 0.06 taken off keeps the two leaves apart at the
            // centre.
            var halfDepth = MathF.Max(0.2f, length * 0.5f - 0.06f);
            return (cx, cz, halfDepth, rotation);
        }
    }
}
