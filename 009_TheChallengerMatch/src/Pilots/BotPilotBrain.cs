namespace TheChallenger.Match.Pilots;

/// <summary>
/// Decides one pilot's every intent, every tick, from the gate's broadcast. It owns the pilot's
/// <em>intent</em> — which enemy to fix, where to stand, which skill to reach for — while the
/// arena's rules still own what an ability <em>does</em>.
///
/// A pilot keeps a weapon out, keeps moving, and reaches for a real skill (a strike, a taunt, a
/// buff) when one is ready — and the difficulty decides how quickly it reacts, how biased its focus
/// is, how often it casts, and whether it retreats when hurt.
///
/// The brain is per-body and stateful only in service of that: a reaction window that opens when the
/// enemy set changes, a retreat latch with hysteresis, an energy pool, and per-slot cooldowns charged
/// from the kit.
/// </summary>
public sealed class BotPilotBrain
{
    private readonly PilotKit _kit;
    private readonly PilotDifficulty _difficulty;
    private int _enemySetSignature;
    private int _reactAtTick;
    private bool _retreating;
    private readonly Dictionary<int, int> _slotReadyAtTick = new();

    /// <summary>
    /// The pilot's energy pool. <see cref="float.MinValue"/> until the first <see cref="Decide"/>
    /// fills it: a body that has never spent is not tired.
    /// </summary>
    private float _energy = float.MinValue;
    private int _energyTick;
    private bool _wasRunning;

    /// <summary>Energy, per second, a pilot spends while running.</summary>
    private const float RunDrainPerSecond = 18f;

    /// <summary>How close an enemy must stand to a hurt ally for a melee pilot to peel it off.</summary>
    private const float PeelRadiusMeters = 3f;

    public BotPilotBrain(PilotKit kit, PilotDifficulty difficulty)
    {
        _kit = kit ?? throw new ArgumentNullException(nameof(kit));
        _difficulty = difficulty ?? throw new ArgumentNullException(nameof(difficulty));
    }

    public PilotIntent Decide(PilotView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        if (_energy == float.MinValue)
        {
            _energy = _kit.MaxEnergy;
            _energyTick = view.Tick;
        }

        // Ticks become seconds at 50 per second, so 25 ticks are 0.5 s, and a run over that span
        // drains 9 energy. A tick that goes backwards counts as zero time rather than refilling
        // the pool in reverse.
        float elapsedSeconds = Math.Max(0, view.Tick - _energyTick) / 50f;
        _energyTick = view.Tick;
        // The drain or regen uses the previous tick's running flag, because this tick's intent is
        // not chosen yet. The clamp keeps the pool within 0 to MaxEnergy.
        _energy = Math.Clamp(
            _wasRunning ? _energy - RunDrainPerSecond * elapsedSeconds : _energy + _kit.EnergyRegenPerSecond * elapsedSeconds,
            0f, _kit.MaxEnergy);

        PilotIntent intent = DecideCore(view);
        // Only a run that actually moves costs energy; Run with a zero move vector is treated as
        // walking.
        _wasRunning = intent.Run && (intent.MoveX != 0f || intent.MoveZ != 0f);

        return intent;
    }

    private PilotIntent DecideCore(PilotView view)
    {
        // The ring is read off the view, so the brain's bounds are the arena's own.
        var arena = new ArenaGeometry(0, view.ArenaCenterX, view.ArenaCenterZ, view.ArenaHalfExtentX, view.ArenaHalfExtentZ);

        // Standing inside a warned, dangerous telegraph beats every other motive: step clear first.
        (float X, float Z)? escape = PilotHazardAvoidance.Escape(view.Self.X, view.Self.Z, view.Tick, arena, view.Telegraphs);
        // A null escape, or one closer than a centimetre, falls through to the normal logic.
        // Normalizing a near-zero vector would give a meaningless direction.
        if (escape is var (escapeX, escapeZ))
        {
            float escapeDx = escapeX - view.Self.X;
            float escapeDz = escapeZ - view.Self.Z;
            float escapeLength = MathF.Sqrt(escapeDx * escapeDx + escapeDz * escapeDz);
            if (escapeLength > 0.01f)
            {
                return PilotIntent.Idle with
                {
                    MoveX = escapeDx / escapeLength,
                    MoveZ = escapeDz / escapeLength,
                    Run = _energy > RunDrainPerSecond,
                    MoveDestination = escape,
                };
            }
        }

        // The signature is taken before the empty-enemy check, so an emptied arena also resets it.
        // The next arrival then always opens a fresh reaction window.
        int signature = EnemySetSignature(view.Enemies);
        if (signature != _enemySetSignature)
        {
            _enemySetSignature = signature;
            // The window is reset only when the signature changes. A steady enemy set is reacted
            // to once, not on every tick.
            _reactAtTick = view.Tick + _difficulty.ReactionDelayTicks;
        }

        if (view.Enemies.Count == 0)
        {
            // Rally runs before the reaction check because it needs no awareness of enemies. The
            // enemy lists below can be assumed non-empty, which Nearest relies on.
            return Rally(view);
        }

        // Reaction: until the window opens, the pilot is not yet aware of what just arrived. This is
        // what makes a practice bot fair rather than omniscient.
        if (view.Tick < _reactAtTick)
        {
            return PilotIntent.Idle;
        }

        // A kit whose strikes need the ranged weapon swaps to it before anything else.
        if (!view.RangedStance && _kit.Skills.Any(skill => skill.DealsDamage && skill.RequiresRangedWeapon))
        {
            // A swap cast on top of an action in progress would be lost, so the pilot waits a
            // tick.
            if (view.ActionInProgress)
            {
                return PilotIntent.Idle;
            }

            foreach (PilotSkill swap in _kit.Skills)
            {
                if (swap.Role == PilotSkillRole.WeaponSwap && IsSlotReady(swap.HotbarSlot, view.Tick) && CanAfford(in swap))
                {
                    ChargeSlot(in swap, view.Tick);
                    return PilotIntent.Idle with { CastSlot = swap.HotbarSlot, CastX = view.Self.X, CastZ = view.Self.Z };
                }
            }

            // If no swap slot is ready or affordable, the pilot idles rather than fighting without
            // the ranged weapon its strikes need.
            return PilotIntent.Idle;
        }

        // Retreat latch with hysteresis: once retreating, the pilot keeps going until it has
        // recovered a margin above the threshold.
        float health = view.Self.HealthFraction;
        if (!_difficulty.Retreats)
        {
            _retreating = false;
        }
        else if (_retreating)
        {
            // Hysteresis: with a threshold of 0.3 the pilot starts retreating below 0.3 health and
            // stops only at 0.4 or more, so it does not flicker at the boundary.
            _retreating = health < _difficulty.RetreatHealthFraction + 0.1f;
        }
        else
        {
            _retreating = health < _difficulty.RetreatHealthFraction;
        }

        if (_retreating)
        {
            return Retreat(view);
        }

        PilotUnit target = PickTarget(view);
        return Engage(view, target);
    }

    /// <summary>Whether this hotbar slot's cooldown has elapsed as of <paramref name="tick"/>.</summary>
    public bool IsSlotReady(int hotbarSlot, int tick)
        => !_slotReadyAtTick.TryGetValue(hotbarSlot, out int readyAt) || tick >= readyAt;

    /// <summary>
    /// Whether the pilot's pool holds this skill's cost — the brain reaches for nothing it cannot yet
    /// afford.
    /// </summary>
    private bool CanAfford(in PilotSkill skill) => _energy >= skill.PoolCost;

    /// <summary>
    /// Charges a cast: drains the pool by <see cref="PilotSkill.PoolCost"/> (floored at zero) and puts
    /// the slot on a cooldown the difficulty's aggressiveness shortens. Called only after
    /// <see cref="CanAfford"/>.
    /// </summary>
    private void ChargeSlot(in PilotSkill skill, int tick)
    {
        // The floor at zero only matters if the pool was already short; callers check CanAfford
        // first.
        _energy = MathF.Max(0f, _energy - skill.PoolCost);
        // A cooldown of 100 ticks becomes 200 at aggressiveness 0, 150 at 0.5 and 100 at 1. Values
        // outside 0..1 are clamped, and the result never drops below one tick.
        float cooldownFraction = 2f - Math.Clamp(_difficulty.SkillAggressiveness, 0f, 1f);  // 2.0 at weakest, 1.0 at strongest
        _slotReadyAtTick[skill.HotbarSlot] = tick + Math.Max(1, (int)(skill.CooldownTicks * cooldownFraction));
    }

    private PilotIntent Rally(PilotView view)
    {
        float dx = view.RallyX - view.Self.X;
        float dz = view.RallyZ - view.Self.Z;
        // Within 2 m of the rally point (4 is the squared distance) the pilot stands still rather
        // than jittering around the point.
        if (dx * dx + dz * dz <= 4f)
        {
            return PilotIntent.Idle;
        }

        var (x, z) = Normalize(dx, dz);
        return PilotIntent.Idle with { MoveX = x, MoveZ = z };
    }

    private PilotIntent Retreat(PilotView view)
    {
        // Away from the nearest threat, pulled halfway toward the rally point.
        PilotUnit threat = Nearest(view.Enemies, view.Self.X, view.Self.Z);
        float dx = view.Self.X - threat.X;
        float dz = view.Self.Z - threat.Z;
        float rallyDx = view.RallyX - view.Self.X;
        float rallyDz = view.RallyZ - view.Self.Z;

        // The rally offset is weighted by half and not normalized. A far rally point can therefore
        // outweigh fleeing the threat, while a near one barely bends the path.
        var (x, z) = DeflectOffWalls(view, Normalize(dx + rallyDx * 0.5f, dz + rallyDz * 0.5f));

        // A retreat always runs.
        var intent = PilotIntent.Idle with { MoveX = x, MoveZ = z, Run = true };

        // And it still fights back when the threat is in reach of a ready, affordable strike.
        float gap = MathF.Sqrt((threat.X - view.Self.X) * (threat.X - view.Self.X) + (threat.Z - view.Self.Z) * (threat.Z - view.Self.Z));
        foreach (PilotSkill skill in _kit.Skills)
        {
            // Each strike's reach is at least 1.5 m, so a skill with zero range still lands at
            // melee distance.
            if (!view.ActionInProgress && skill.DealsDamage && gap <= MathF.Max(skill.RangeMeters, PilotKit.MeleeRangeMeters) && IsSlotReady(skill.HotbarSlot, view.Tick) && CanAfford(in skill))
            {
                ChargeSlot(in skill, view.Tick);
                return intent with { CastSlot = skill.HotbarSlot, CastX = threat.X, CastZ = threat.Z };
            }
        }

        return intent;
    }

    /// <summary>How many units are within <paramref name="radiusMeters"/> of <paramref name="around"/> (itself included).</summary>
    private static int CountWithin(IReadOnlyList<PilotUnit> units, PilotUnit around, float radiusMeters)
    {
        float radiusSquared = radiusMeters * radiusMeters;
        int count = 0;
        foreach (PilotUnit unit in units)
        {
            float dx = unit.X - around.X;
            float dz = unit.Z - around.Z;
            if (dx * dx + dz * dz <= radiusSquared)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// The enemy standing among the densest cluster in reach of <paramref name="target"/>: the AoE
    /// strike then lands on a knot rather than on the crowd's fringe. Falls back to the target itself.
    /// </summary>
    private static (float X, float Z) ClusterCenter(IReadOnlyList<PilotUnit> enemies, PilotUnit target, float radiusMeters)
    {
        float radiusSquared = radiusMeters * radiusMeters;
        int best = 0;
        // Starting at -1 marks that no candidate lay within the radius. The target itself is
        // always within, so the fallback only guards against lists without the target.
        int bestCount = -1;
        for (int i = 0; i < enemies.Count; i++)
        {
            PilotUnit candidate = enemies[i];
            float dx = target.X - candidate.X;
            float dz = target.Z - candidate.Z;
            if (dx * dx + dz * dz > radiusSquared)
            {
                continue;
            }

            int count = 0;
            foreach (PilotUnit other in enemies)
            {
                float ox = other.X - candidate.X;
                float oz = other.Z - candidate.Z;
                if (ox * ox + oz * oz <= radiusSquared)
                {
                    count++;
                }
            }

            // The strict comparison keeps the earliest candidate on ties, which keeps aiming
            // stable for a given list order.
            if (count > bestCount)
            {
                best = i;
                bestCount = count;
            }
        }

        return bestCount >= 0 ? (enemies[best].X, enemies[best].Z) : (target.X, target.Z);
    }

    /// <summary>
    /// Who to hit: the nearest enemy, unless a healthy melee pilot can peel an enemy off a hurt ally,
    /// or the squad has a focus that discipline says is worth the extra distance.
    /// </summary>
    private PilotUnit PickTarget(PilotView view)
    {
        PilotUnit nearest = Nearest(view.Enemies, view.Self.X, view.Self.Z);

        // A peel is attempted only with the same recovery margin the retreat latch uses, so a
        // pilot about to retreat does not charge in.
        if (_kit.IsMelee && view.Self.HealthFraction >= _difficulty.RetreatHealthFraction + 0.1f)
        {
            // Stand between the squad and what is hurting one of them.
            foreach (PilotUnit ally in view.Allies)
            {
                // An ally counts as hurt below 75% of the retreat threshold; with a threshold of
                // 0.4 that is below 0.3.
                if (ally.HealthFraction >= _difficulty.RetreatHealthFraction * 0.75f)
                {
                    continue;
                }

                PilotUnit attacker = Nearest(view.Enemies, ally.X, ally.Z);
                if (DistanceSq(attacker, ally) <= PeelRadiusMeters * PeelRadiusMeters)
                {
                    return attacker;
                }
            }
        }

        // A FocusTargetId of 0 means the squad has no call.
        if (view.FocusTargetId == 0)
        {
            return nearest;
        }

        PilotUnit? focused = null;
        foreach (PilotUnit enemy in view.Enemies)
        {
            if (enemy.Id == view.FocusTargetId)
            {
                focused = enemy;
                break;
            }
        }

        if (focused is null || focused.Value.Id == nearest.Id)
        {
            return nearest;
        }

        // Discipline is the price the brain will pay to stay on the squad's call. 0 = always the
        // nearest; 1 = the focus stands even twice as far away.
        float nearestDistance = DistanceSq(view.Self, nearest);
        float focusedDistance = DistanceSq(view.Self, focused.Value);
        // These are squared distances. Discipline 1 gives a tolerance of 4, which accepts a focus
        // up to twice as far; discipline 0 accepts a focus only when it is no farther than the
        // nearest.
        float tolerance = 1f + 3f * _difficulty.FocusFireDiscipline;
        return focusedDistance <= nearestDistance * tolerance ? focused.Value : nearest;
    }

    private PilotIntent Engage(PilotView view, PilotUnit target)
    {
        float dx = target.X - view.Self.X;
        float dz = target.Z - view.Self.Z;
        float distance = MathF.Sqrt(dx * dx + dz * dz);

        // A target behind a wall is closed on rather than held at the preferred range.
        bool occluded = view.OccludedEnemies.Contains(target.Id);
        // 1.5 m matches the minimum strike reach, so an occluded target is approached to melee
        // range.
        float preferred = occluded ? PilotKit.MeleeRangeMeters : _kit.PreferredRangeMeters;

        float nearestDistance = distance;
        if (view.Enemies.Count > 1)
        {
            nearestDistance = MathF.Sqrt(DistanceSq(view.Self, Nearest(view.Enemies, view.Self.X, view.Self.Z)));
        }

        float moveX = 0f;
        float moveZ = 0f;
        bool backingOff = false;

        // Backing off begins below 60% of the preferred range: with a preferred range of 10 m,
        // that is closer than 6 m.
        if (!_kit.IsMelee && nearestDistance < preferred * 0.6f)
        {
            // Back off from the target. The nearest enemy, not this one, decides whether to: a
            // caster cornered by a closer body still uses the room it has.
            (moveX, moveZ) = DeflectOffWalls(view, Normalize(-dx, -dz));
            backingOff = true;
        }
        else if (distance > preferred)
        {
            (moveX, moveZ) = Normalize(dx, dz);
        }

        // Keep the squad together when it has spread beyond the cohesion radius: blend the move with
        // the pull toward the allies' centroid.
        if (view.Allies.Count > 0 && view.Enemies.Count >= 2)
        {
            (float cx, float cz) = Centroid(view.Allies);
            float toCentroidX = cx - view.Self.X;
            float toCentroidZ = cz - view.Self.Z;
            if (toCentroidX * toCentroidX + toCentroidZ * toCentroidZ > _difficulty.CohesionRadiusMeters * _difficulty.CohesionRadiusMeters)
            {
                var (cdx, cdz) = Normalize(toCentroidX, toCentroidZ);
                var (cohX, cohZ) = Normalize(moveX + cdx, moveZ + cdz);

                // Where the two pulls cancel out, a pilot still short of its range keeps closing on
                // the target.
                if (cohX * cohX + cohZ * cohZ < 0.1f && distance > preferred)
                {
                    (moveX, moveZ) = Normalize(dx, dz);
                }
                else
                {
                    (moveX, moveZ) = (cohX, cohZ);
                }
            }
        }

        // Melee pilots run only over 4 m and with more than 50 energy, keeping a reserve for
        // skills and escapes.
        bool running = _kit.IsMelee && distance > 4f && _energy > 50f;

        var intent = PilotIntent.Idle with
        {
            MoveX = moveX,
            MoveZ = moveZ,
            Run = backingOff || running,

            // The gate paths to this: a point along the back-off line, or the target itself.
            MoveDestination = backingOff
                ? (view.Self.X + moveX * 8f, view.Self.Z + moveZ * 8f)
                : (target.X, target.Z),
        };

        // An action still in progress keeps its gesture: move, but cast nothing new.
        if (view.ActionInProgress)
        {
            return intent;
        }

        // Nothing is cast at a target behind a wall.
        if (occluded)
        {
            return intent;
        }

        // Taunts and buffs are considered before strikes; a buff or taunt cast this tick uses up
        // the turn.
        foreach (PilotSkill skill in _kit.Skills)
        {
            if (!IsSlotReady(skill.HotbarSlot, view.Tick) || !CanAfford(in skill))
            {
                continue;
            }

            // A count of 1 suffices, because Self is the centre but not in the enemy list, so it
            // is met by a single enemy within the radius.
            if (skill.Role == PilotSkillRole.Taunt && _kit.IsMelee && CountWithin(view.Enemies, view.Self, skill.RadiusMeters) >= 1)
            {
                ChargeSlot(in skill, view.Tick);
                return intent with { CastSlot = skill.HotbarSlot, CastX = view.Self.X, CastZ = view.Self.Z };
            }

            // A buff is taken only once the nearest enemy is close enough for it to matter.
            if (skill.Role != PilotSkillRole.SelfBuff || nearestDistance > (_kit.IsMelee ? 12f : 6f))
            {
                continue;
            }

            ChargeSlot(in skill, view.Tick);
            return intent with { CastSlot = skill.HotbarSlot, CastX = view.Self.X, CastZ = view.Self.Z };
        }

        // An AoE is aimed at the densest clump of enemies the target is in, not at the target's exact
        // feet.
        foreach (PilotSkill skill in _kit.Skills)
        {
            if (!skill.DealsDamage || distance > MathF.Max(skill.RangeMeters, PilotKit.MeleeRangeMeters) || !IsSlotReady(skill.HotbarSlot, view.Tick) || !CanAfford(in skill))
            {
                continue;
            }

            // The slot is charged before aim is computed; nothing between them can abandon the
            // cast.
            ChargeSlot(in skill, view.Tick);

            float aimX;
            float aimZ;
            if (skill.RadiusMeters >= 2f && view.Enemies.Count >= 2)
            {
                (aimX, aimZ) = ClusterCenter(view.Enemies, target, skill.RadiusMeters);
            }
            else
            {
                aimX = target.X;
                aimZ = target.Z;
            }

            return intent with { CastSlot = skill.HotbarSlot, CastX = aimX, CastZ = aimZ };
        }

        // A kit with no strike ready still attacks with its weapon when the target is in reach: a
        // ranged stance reaches as far as the preferred range, anything else only at arm's length.
        float weaponRange = view.RangedStance && !_kit.IsMelee ? _kit.PreferredRangeMeters : 2.2f;
        if (distance <= weaponRange)
        {
            var (attackX, attackZ) = Normalize(dx, dz);
            return intent with { Attack = true, AttackX = attackX, AttackZ = attackZ };
        }

        return intent;
    }

    // ------------------------------------------------------------------ helpers

    private static int EnemySetSignature(IReadOnlyList<PilotUnit> enemies)
    {
        int signature = enemies.Count;
        foreach (PilotUnit enemy in enemies)
        {
            // XOR makes the signature independent of enemy order, so a reshuffled list does not
            // reset reaction. Different sets can collide, and a collision skips the reset.
            signature ^= enemy.Id * 397;
        }

        return signature;
    }

    private static PilotUnit Nearest(IReadOnlyList<PilotUnit> units, float x, float z)
    {
        PilotUnit best = units[0];
        float bestDistance = float.MaxValue;
        foreach (PilotUnit unit in units)
        {
            float dx = unit.X - x;
            float dz = unit.Z - z;
            float distance = dx * dx + dz * dz;
            // On equal distances the lower Id wins, so the choice does not depend on list order.
            // units must be non-empty.
            if (distance < bestDistance || (distance == bestDistance && unit.Id < best.Id))
            {
                best = unit;
                bestDistance = distance;
            }
        }

        return best;
    }

    private static float DistanceSq(PilotUnit a, PilotUnit b)
    {
        float dx = a.X - b.X;
        float dz = a.Z - b.Z;
        return dx * dx + dz * dz;
    }

    private static (float X, float Z) Centroid(IReadOnlyList<PilotUnit> units)
    {
        float x = 0f;
        float z = 0f;
        foreach (PilotUnit unit in units)
        {
            x += unit.X;
            z += unit.Z;
        }

        // Callers pass non-empty lists; an empty one would give NaN.
        return (x / units.Count, z / units.Count);
    }

    private static (float X, float Z) Normalize(float x, float z)
    {
        float length = MathF.Sqrt(x * x + z * z);
        // Near-zero vectors map to no movement instead of dividing by a tiny length.
        return length < 0.0001f ? (0f, 0f) : (x / length, z / length);
    }

    /// <summary>
    /// The nearest direction from <paramref name="direction"/> that still leads somewhere inside the
    /// ring, so a body backing off a target does not retreat itself into the wall. Both sides of the
    /// perpendicular are tried and the one that ends closest to the middle wins; the fallback is the
    /// centre, which is nowhere near a wall by construction.
    /// </summary>
    private static (float X, float Z) DeflectOffWalls(PilotView view, (float X, float Z) direction)
    {
        const float LookAheadMeters = 5f;

        (float x, float z) = direction;
        // The 5 m probe must stay 3 m inside the walls. The perpendiculars are tried only if the
        // straight path fails.
        if (Inside(view, view.Self.X + x * LookAheadMeters, view.Self.Z + z * LookAheadMeters, 3f))
        {
            return (x, z);
        }

        (float X, float Z) left = (-z, x);
        (float X, float Z) right = (z, -x);
        float leftEnd = CenterDistanceSq(view, view.Self.X + left.X * LookAheadMeters, view.Self.Z + left.Z * LookAheadMeters);
        float rightEnd = CenterDistanceSq(view, view.Self.X + right.X * LookAheadMeters, view.Self.Z + right.Z * LookAheadMeters);
        (float X, float Z) pick = leftEnd <= rightEnd ? left : right;
        if (Inside(view, view.Self.X + pick.X * LookAheadMeters, view.Self.Z + pick.Z * LookAheadMeters, 3f))
        {
            return pick;
        }

        // If both sides fail, the pilot heads straight for the centre; at the exact centre this
        // normalizes to zero.
        return Normalize(view.ArenaCenterX - view.Self.X, view.ArenaCenterZ - view.Self.Z);
    }

    private static bool Inside(PilotView view, float x, float z, float margin)
        => MathF.Abs(x - view.ArenaCenterX) <= view.ArenaHalfExtentX - margin
            && MathF.Abs(z - view.ArenaCenterZ) <= view.ArenaHalfExtentZ - margin;

    private static float CenterDistanceSq(PilotView view, float x, float z)
    {
        float dx = x - view.ArenaCenterX;
        float dz = z - view.ArenaCenterZ;
        return dx * dx + dz * dz;
    }
}
