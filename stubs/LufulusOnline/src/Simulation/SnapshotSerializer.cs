// Stand-in for the outside LufulusOnline simulation (its snapshot wire format): written from its callers in 007/008.
using CombatCore.Animation;
using CombatCore.Attacks;
using LufulusOnline.Shared.AI;
using LufulusOnline.Simulation.Combat;
using LufulusOnline.Simulation.World;
using Stride.Core.Mathematics;

namespace LufulusOnline.Simulation.Snapshot;

/// <summary>
/// Compact little-endian binary form of a <see cref="WorldStateSnapshot"/> (the arena layout
/// included when the snapshot carries one). A snapshot too large for <see cref="MaxBytes"/>
/// sheds shots first, then skill casts, then dead and finally the last-listed creatures.
/// </summary>
public static class WorldStateSnapshotSerializer
{
    /// <summary>Largest body a snapshot may take (the wire envelope's cap).</summary>
    public const int MaxBytes = 65536;
    private const byte Magic0 = (byte)'W';
    private const byte Magic1 = (byte)'S';
    private const byte Version = 1;
    private const int HeaderBytes = 3 + 4 + 1 + 4 * 4;
    private const int PlayerBytes = 4 + 1 + 12 * 4 + 3 + 4 + 3 * 2 + 4 + 4 + 4 * 4;
    private const int AgentBytes = 4 + 2 + 4 + 8 * 4 + 1 + 4 + 2 + 4 + 3 * 2 + 1;
    private const int ProjectileBytes = 4 + 4 + 6 * 4;
    private const int CastBytes = 6 * 4 + 5 * 4;

    public static byte[] ToBytes(WorldStateSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var players = snapshot.Players;
        var agents = snapshot.Agents;
        var projectiles = snapshot.Projectiles;
        var casts = snapshot.SkillCastState.Casts;
        var fixedBytes = HeaderBytes + players.Count * PlayerBytes + LayoutBytes(snapshot.ArenaLayout);
        long Size() => fixedBytes + (long)agents.Count * AgentBytes + projectiles.Count * ProjectileBytes + casts.Count * CastBytes;
        if (Size() > MaxBytes)
            projectiles = [];
        if (Size() > MaxBytes)
            casts = [];
        if (Size() > MaxBytes)
            agents = agents.Where(agent => agent.IsAlive).ToArray();
        if (Size() > MaxBytes)
            agents = agents.Take(Math.Max(0, (MaxBytes - fixedBytes) / AgentBytes)).ToArray();

        using var stream = new MemoryStream((int)Math.Min(Size(), MaxBytes));
        using var writer = new BinaryWriter(stream);
        writer.Write(Magic0);
        writer.Write(Magic1);
        writer.Write(Version);
        writer.Write(snapshot.Tick);
        writer.Write(snapshot.ArenaLayout != null);
        writer.Write(players.Count);
        writer.Write(agents.Count);
        writer.Write(projectiles.Count);
        writer.Write(casts.Count);
        foreach (var p in players)
        {
            writer.Write(p.PlayerId);
            writer.Write((byte)((p.IsAlive ? 1 : 0) | (p.IsAttacking ? 2 : 0) | (p.IsAirborne ? 4 : 0)));
            foreach (var value in new[] { p.X, p.Y, p.VelocityX, p.VelocityY, p.Health, p.MaxHealth, p.Energy, p.MaxEnergy,
                         p.JumpHeight, p.AttackDirX, p.AttackDirY, p.AttackPhaseDirX })
                writer.Write(value);
            writer.Write((byte)p.WeaponStance);
            writer.Write((byte)p.CurrentAttackPhase);
            writer.Write((byte)p.ActiveAttackPreset);
            writer.Write(p.AttackPhaseStartTick);
            writer.Write((ushort)p.AttackWindupTicks);
            writer.Write((ushort)p.AttackStrikeTicks);
            writer.Write((ushort)p.AttackRecoveryTicks);
            writer.Write(p.AttackPhaseDirZ);
            writer.Write(p.LastAttackCommitTick);
            writer.Write(p.EquippedWeaponTemplateId);
            writer.Write(p.EquippedOffhandTemplateId);
            writer.Write(p.EquippedArmorTemplateId);
            writer.Write(p.EquippedHelmetTemplateId);
        }
        foreach (var a in agents)
        {
            writer.Write(a.EntityId);
            writer.Write(a.IsAlive);
            writer.Write((byte)a.TeamId);
            writer.Write(a.CreatureTemplateId);
            foreach (var value in new[] { a.X, a.Z, a.Health, a.MaxHealth, a.AttackDirX, a.AttackDirZ, a.FacingDirection.X, a.FacingDirection.Z })
                writer.Write(value);
            writer.Write((byte)a.CurrentState);
            writer.Write(a.TargetEntityId);
            writer.Write((byte)a.CurrentAttackPhase);
            writer.Write((byte)a.ActiveAttackPreset);
            writer.Write(a.AttackPhaseStartTick);
            writer.Write((ushort)a.AttackWindupTicks);
            writer.Write((ushort)a.AttackStrikeTicks);
            writer.Write((ushort)a.AttackRecoveryTicks);
            writer.Write((byte)a.EquippedWeaponType);
        }
        foreach (var s in projectiles)
        {
            writer.Write(s.ProjectileId);
            writer.Write(s.TeamId);
            WriteVector(writer, s.Position);
            WriteVector(writer, s.Velocity);
        }
        foreach (var c in casts)
        {
            foreach (var value in new[] { c.CastId, c.CasterEntityId, c.SkillId, c.StartTick, c.HitTick, c.EndTick })
                writer.Write(value);
            foreach (var value in new[] { c.TargetX, c.TargetZ, c.DirectionX, c.DirectionZ, c.Radius })
                writer.Write(value);
        }
        if (snapshot.ArenaLayout is { } layout)
            WriteLayout(writer, layout);
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>Reads what <see cref="ToBytes"/> wrote; throws <see cref="InvalidDataException"/> on anything else.</summary>
    public static WorldStateSnapshot FromBytes(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < HeaderBytes || bytes[0] != Magic0 || bytes[1] != Magic1
            || bytes[2] != Version)
            throw new InvalidDataException("Not a version-1 world snapshot.");
        using var reader = new BinaryReader(new MemoryStream(bytes.ToArray()));
        try
        {
            reader.ReadBytes(3);
            var tick = reader.ReadInt32();
            var hasLayout = reader.ReadBoolean();
            var playerCount = Count(reader, bytes.Length, PlayerBytes);
            var agentCount = Count(reader, bytes.Length, AgentBytes);
            var projectileCount = Count(reader, bytes.Length, ProjectileBytes);
            var castCount = Count(reader, bytes.Length, CastBytes);
            var players = new PlayerSnapshot[playerCount];
            for (var i = 0; i < playerCount; i++)
            {
                var id = reader.ReadInt32();
                var flags = reader.ReadByte();
                var f = new float[12];
                for (var k = 0; k < f.Length; k++)
                    f[k] = reader.ReadSingle();
                players[i] = new PlayerSnapshot
                {
                    PlayerId = id,
                    IsAlive = (flags & 1) != 0,
                    IsAttacking = (flags & 2) != 0,
                    IsAirborne = (flags & 4) != 0,
                    X = f[0], Y = f[1], VelocityX = f[2], VelocityY = f[3], Health = f[4], MaxHealth = f[5],
                    Energy = f[6], MaxEnergy = f[7], JumpHeight = f[8], AttackDirX = f[9], AttackDirY = f[10],
                    AttackPhaseDirX = f[11],
                    WeaponStance = (WeaponStance)reader.ReadByte(),
                    CurrentAttackPhase = (AttackPhase)reader.ReadByte(),
                    ActiveAttackPreset = (CombatAnimationPreset)reader.ReadByte(),
                    AttackPhaseStartTick = reader.ReadInt32(),
                    AttackWindupTicks = reader.ReadUInt16(),
                    AttackStrikeTicks = reader.ReadUInt16(),
                    AttackRecoveryTicks = reader.ReadUInt16(),
                    AttackPhaseDirZ = reader.ReadSingle(),
                    LastAttackCommitTick = reader.ReadInt32(),
                    EquippedWeaponTemplateId = reader.ReadInt32(),
                    EquippedOffhandTemplateId = reader.ReadInt32(),
                    EquippedArmorTemplateId = reader.ReadInt32(),
                    EquippedHelmetTemplateId = reader.ReadInt32(),
                };
            }
            var agents = new AIAgentSnapshot[agentCount];
            for (var i = 0; i < agentCount; i++)
            {
                var id = reader.ReadInt32();
                var alive = reader.ReadBoolean();
                var team = reader.ReadByte();
                var template = reader.ReadInt32();
                var f = new float[8];
                for (var k = 0; k < f.Length; k++)
                    f[k] = reader.ReadSingle();
                agents[i] = new AIAgentSnapshot
                {
                    EntityId = id, IsAlive = alive, TeamId = team, CreatureTemplateId = template,
                    X = f[0], Z = f[1], Health = f[2], MaxHealth = f[3], AttackDirX = f[4], AttackDirZ = f[5],
                    FacingDirection = new Vector3(f[6], 0f, f[7]),
                    CurrentState = (AIState)reader.ReadByte(),
                    TargetEntityId = reader.ReadInt32(),
                    CurrentAttackPhase = (AttackPhase)reader.ReadByte(),
                    ActiveAttackPreset = (CombatAnimationPreset)reader.ReadByte(),
                    AttackPhaseStartTick = reader.ReadInt32(),
                    AttackWindupTicks = reader.ReadUInt16(),
                    AttackStrikeTicks = reader.ReadUInt16(),
                    AttackRecoveryTicks = reader.ReadUInt16(),
                    EquippedWeaponType = (WeaponType)reader.ReadByte(),
                };
            }
            var projectiles = new ProjectileSnapshot[projectileCount];
            for (var i = 0; i < projectileCount; i++)
            {
                projectiles[i] = new ProjectileSnapshot
                {
                    ProjectileId = reader.ReadInt32(),
                    TeamId = reader.ReadInt32(),
                    Position = ReadVector(reader),
                    Velocity = ReadVector(reader),
                };
            }
            var casts = new SkillCastSnapshot[castCount];
            for (var i = 0; i < castCount; i++)
            {
                var n = new int[6];
                for (var k = 0; k < n.Length; k++)
                    n[k] = reader.ReadInt32();
                casts[i] = new SkillCastSnapshot
                {
                    CastId = n[0], CasterEntityId = n[1], SkillId = n[2], StartTick = n[3], HitTick = n[4], EndTick = n[5],
                    TargetX = reader.ReadSingle(), TargetZ = reader.ReadSingle(),
                    DirectionX = reader.ReadSingle(), DirectionZ = reader.ReadSingle(), Radius = reader.ReadSingle(),
                };
            }
            return new WorldStateSnapshot
            {
                Tick = tick,
                Players = players,
                Agents = agents,
                Projectiles = projectiles,
                SkillCastState = new SkillCastStateSnapshot { Casts = casts },
                ArenaLayout = hasLayout ? ReadLayout(reader, bytes.Length) : null,
            };
        }
        catch (EndOfStreamException exception)
        {
            throw new InvalidDataException("World snapshot is truncated.", exception);
        }
    }

    private static int Count(BinaryReader reader, int totalBytes, int bytesEach)
    {
        var count = reader.ReadInt32();
        if (count < 0 || (long)count * bytesEach > totalBytes)
            throw new InvalidDataException("World snapshot count out of range.");
        return count;
    }

    private static int LayoutBytes(ArenaLayout? layout) => layout == null ? 0
        : 4 + 12 + 8 + 5 * 4 + (layout.Walls.Count + layout.DecorativeWalls.Count + layout.Pillars.Count + layout.CoverProps.Count) * 24
          + layout.Doors.Count * 25;

    private static void WriteLayout(BinaryWriter writer, ArenaLayout layout)
    {
        writer.Write(layout.Index);
        WriteVector(writer, layout.Center);
        writer.Write(layout.MovementBounds.X);
        writer.Write(layout.MovementBounds.Y);
        foreach (var walls in new[] { layout.Walls, layout.DecorativeWalls })
        {
            writer.Write(walls.Count);
            foreach (var wall in walls)
            {
                WriteVector(writer, wall.Center);
                WriteVector(writer, wall.Size);
            }
        }
        foreach (var props in new[] { layout.Pillars, layout.CoverProps })
        {
            writer.Write(props.Count);
            foreach (var prop in props)
            {
                WriteVector(writer, prop.Center);
                WriteVector(writer, prop.Size);
            }
        }
        writer.Write(layout.Doors.Count);
        foreach (var door in layout.Doors)
        {
            WriteVector(writer, door.Center);
            WriteVector(writer, door.Size);
            writer.Write(door.SpansX);
        }
    }

    private static ArenaLayout ReadLayout(BinaryReader reader, int totalBytes)
    {
        var index = reader.ReadInt32();
        var center = ReadVector(reader);
        var bounds = new Vector2(reader.ReadSingle(), reader.ReadSingle());
        var walls = ReadBoxes(reader, totalBytes, (center, size) => new WallSegment(center, size));
        var decor = ReadBoxes(reader, totalBytes, (center, size) => new WallSegment(center, size));
        var pillars = ReadBoxes(reader, totalBytes, (center, size) => new CoverProp(center, size));
        var cover = ReadBoxes(reader, totalBytes, (center, size) => new CoverProp(center, size));
        var doors = new DoorDefinition[Count(reader, totalBytes, 25)];
        for (var i = 0; i < doors.Length; i++)
            doors[i] = new DoorDefinition(ReadVector(reader), ReadVector(reader), reader.ReadBoolean());
        return new ArenaLayout
        {
            Index = index, Center = center, MovementBounds = bounds,
            Walls = walls, DecorativeWalls = decor, Pillars = pillars, CoverProps = cover, Doors = doors,
        };
    }

    /// <summary>A counted run of boxes, each a centre then a size.</summary>
    private static T[] ReadBoxes<T>(BinaryReader reader, int totalBytes, Func<Vector3, Vector3, T> make)
    {
        var boxes = new T[Count(reader, totalBytes, 24)];
        for (var i = 0; i < boxes.Length; i++)
            boxes[i] = make(ReadVector(reader), ReadVector(reader));
        return boxes;
    }

    private static void WriteVector(BinaryWriter writer, Vector3 value)
    {
        writer.Write(value.X);
        writer.Write(value.Y);
        writer.Write(value.Z);
    }

    private static Vector3 ReadVector(BinaryReader reader) => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
}
