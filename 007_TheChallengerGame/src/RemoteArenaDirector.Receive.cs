using LufulusOnline.Simulation.Snapshot;
using TheChallenger.Match;
using TheChallenger.Net;

namespace TheChallenger.Game;

public sealed partial class RemoteArenaDirector
{
    /// <summary>
    /// Mirrors the host: a keyframe or snapshot becomes <see cref="Snapshot"/> and joins the
    /// timeline (a keyframe also brings the arena layout); the HUD state replaces the mirrored
    /// state. Other messages are the connection's own.
    /// </summary>
    private void Receive(WireOpcode opcode, ReadOnlyMemory<byte> body)
    {
        switch (opcode)
        {
            case WireOpcode.SnapshotKeyframe or WireOpcode.Snapshot:
                WorldStateSnapshot snapshot;
                try
                {
                    snapshot = WorldStateSnapshotSerializer.FromBytes(body.Span);
                }
                catch (InvalidDataException)
                {
                    // A snapshot this build cannot read ends the session with a reason, not the client.
                    Connection.Fail("The host sent a snapshot this build cannot read.");
                    return;
                }
                Snapshot = snapshot;
                Timeline.Publish(snapshot, Engine.ElapsedSeconds);
                if (snapshot.ArenaLayout is { } layout) ArenaLayout = layout;
                break;
            case WireOpcode.HudState:
                _state = WireProtocol.ReadJson<ArenaNetworkState>(body) ?? _state;
                break;
        }
    }
}
