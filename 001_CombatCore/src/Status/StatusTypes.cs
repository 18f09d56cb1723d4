using System;
using System.Runtime.CompilerServices;
using CombatCore.Damage;

namespace CombatCore.Status
{
    /// <summary>
    /// Individual status effect instance.
    /// Used in fixed-size status effect array.
    /// </summary>
    public struct StatusEffectInstance
    {
        public StatusEffectType Type;
        public int SourceEntityId;
        public int RemainingTicks;
        public float Magnitude;
        public int StackCount;

        // Runtime-skill provenance (additive fields).
        public int SourceSkillId;
        public DamageScalingMode ScalingMode;
        public float SourceOutputMultiplier;
        public int PeriodicPulsesRemaining;
        public int PeriodicPulseCountdownTicks;

        /// <summary>
        /// Returns true if this effect is currently active.
        /// </summary>
        public bool IsActive => Type != StatusEffectType.None && RemainingTicks > 0;

        /// <summary>
        /// Creates a status effect instance.
        /// </summary>
        public static StatusEffectInstance Create(StatusEffectType type, int sourceId, int durationTicks, float magnitude)
        {
            // The short overload records no skill and uses a unit output multiplier, with the
            // pulse defaults (-1, 0), so the effect has no periodic pulses.
            return Create(type, sourceId, durationTicks, magnitude, sourceSkillId: 0, scalingMode: DamageScalingMode.None, sourceOutputMultiplier: 1f);
        }

        /// <summary>
        /// Creates a status effect instance with optional source provenance.
        /// </summary>
        public static StatusEffectInstance Create(
            StatusEffectType type,
            int sourceId,
            int durationTicks,
            float magnitude,
            int sourceSkillId,
            DamageScalingMode scalingMode,
            float sourceOutputMultiplier,
            int periodicPulsesRemaining = -1,
            int periodicPulseCountdownTicks = 0)
        {
            // A negative pulse count below -1 is folded to -1, so -1 stays the only "no periodic
            // pulses" value and 0 means none left.
            int resolvedPulseCount = Math.Max(-1, periodicPulsesRemaining);
            // With pulses but no explicit countdown, the duration is split evenly and rounded up.
            // Example: 10 ticks and 3 pulses give (10+2)/3 = 4 ticks, floored at 1 so a zero
            // duration still counts down.
            int resolvedCountdown = resolvedPulseCount > 0
                ? (periodicPulseCountdownTicks > 0 ? periodicPulseCountdownTicks : Math.Max(1, ((durationTicks + resolvedPulseCount - 1) / resolvedPulseCount)))
                : 0;

            // StackCount starts at 1 for a fresh effect, while Empty uses 0. The damage
            // multipliers treat both as a single stack.
            return new StatusEffectInstance
            {
                Type = type,
                SourceEntityId = sourceId,
                RemainingTicks = durationTicks,
                Magnitude = magnitude,
                StackCount = 1,
                SourceSkillId = sourceSkillId,
                ScalingMode = scalingMode,
                SourceOutputMultiplier = sourceOutputMultiplier,
                PeriodicPulsesRemaining = resolvedPulseCount,
                PeriodicPulseCountdownTicks = resolvedCountdown
            };
        }

        /// <summary>
        /// Creates an empty status effect instance.
        /// </summary>
        public static StatusEffectInstance Empty => new StatusEffectInstance
        {
            Type = StatusEffectType.None,
            SourceEntityId = 0,
            RemainingTicks = 0,
            Magnitude = 0f,
            StackCount = 0,
            SourceSkillId = 0,
            ScalingMode = DamageScalingMode.None,
            SourceOutputMultiplier = 0f,
            PeriodicPulsesRemaining = 0,
            PeriodicPulseCountdownTicks = 0
        };
    }

    /// <summary>
    /// Fixed-size status effect component using eight inline fields.
    /// Max 8 simultaneous effects per entity.
    /// Deterministic serialization.
    /// </summary>
    public struct StatusEffectComponent : Determinism.IDeterministicSerializable
    {
        /// <summary>
        /// Maximum number of simultaneous status effects per entity (fixed-capacity).
        /// </summary>
        public const int MaxEffects = 8;

        /// <summary>
        /// The eight slots are plain fields rather than an array so the component stays a
        /// fixed-size value type. GetEffect and SetEffect are the only indexed access.
        /// </summary>
        public StatusEffectInstance Effect0;
        public StatusEffectInstance Effect1;
        public StatusEffectInstance Effect2;
        public StatusEffectInstance Effect3;
        public StatusEffectInstance Effect4;
        public StatusEffectInstance Effect5;
        public StatusEffectInstance Effect6;
        public StatusEffectInstance Effect7;

        /// <summary>
        /// ActiveCount is stored and serialized but never read or updated by these methods. The
        /// query methods scan all slots and test IsActive on each.
        /// </summary>
        public int ActiveCount;

        /// <summary>
        /// Gets/sets the last tick when effects were mutated.
        /// </summary>
        public int LastMutatedTick;

        /// <summary>
        /// Creates a status effect component with all empty effects.
        /// </summary>
        public static StatusEffectComponent Create()
        {
            var component = new StatusEffectComponent();
            component.Effect0 = StatusEffectInstance.Empty;
            component.Effect1 = StatusEffectInstance.Empty;
            component.Effect2 = StatusEffectInstance.Empty;
            component.Effect3 = StatusEffectInstance.Empty;
            component.Effect4 = StatusEffectInstance.Empty;
            component.Effect5 = StatusEffectInstance.Empty;
            component.Effect6 = StatusEffectInstance.Empty;
            component.Effect7 = StatusEffectInstance.Empty;
            component.ActiveCount = 0;
            component.LastMutatedTick = 0;
            return component;
        }

        /// <summary>
        /// Gets an effect by index (0-7).
        /// O(1) access.
        /// </summary>
        public StatusEffectInstance GetEffect(int index)
        {
            return index switch
            {
                0 => Effect0,
                1 => Effect1,
                2 => Effect2,
                3 => Effect3,
                4 => Effect4,
                5 => Effect5,
                6 => Effect6,
                7 => Effect7,
                _ => throw new IndexOutOfRangeException($"Effect index {index} out of range [0-7]")
            };
        }

        /// <summary>
        /// Sets an effect by index (0-7).
        /// O(1) access.
        /// </summary>
        public void SetEffect(int index, StatusEffectInstance effect)
        {
            switch (index)
            {
                case 0: Effect0 = effect; break;
                case 1: Effect1 = effect; break;
                case 2: Effect2 = effect; break;
                case 3: Effect3 = effect; break;
                case 4: Effect4 = effect; break;
                case 5: Effect5 = effect; break;
                case 6: Effect6 = effect; break;
                case 7: Effect7 = effect; break;
                default:
                    throw new IndexOutOfRangeException($"Effect index {index} out of range [0-7]");
            }
        }

        /// <summary>
        /// Checks if a specific effect type is active.
        /// Scans all MaxEffects slots.
        /// </summary>
        public bool HasEffect(StatusEffectType type)
        {
            for (int i = 0; i < MaxEffects; i++)
            {
                // GetEffect returns a copy. To change a slot, fetch it, modify the copy, then
                // write it back with SetEffect.
                var effect = GetEffect(i);
                if (effect.IsActive && effect.Type == type)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Gets an active effect of a specific type.
        /// Returns null if not active.
        /// </summary>
        public StatusEffectInstance? GetEffectOfType(StatusEffectType type)
        {
            for (int i = 0; i < MaxEffects; i++)
            {
                var effect = GetEffect(i);
                if (effect.IsActive && effect.Type == type)
                    return effect;
            }
            return null;
        }

        /// <summary>
        /// Checks if movement is blocked by current effects.
        /// </summary>
        public bool IsMovementBlocked()
        {
            for (int i = 0; i < MaxEffects; i++)
            {
                var effect = GetEffect(i);
                if (effect.IsActive && effect.Type.PreventsMovement())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Checks if attacking is blocked by current effects.
        /// </summary>
        public bool IsAttackBlocked()
        {
            for (int i = 0; i < MaxEffects; i++)
            {
                var effect = GetEffect(i);
                if (effect.IsActive && effect.Type.PreventsAttacking())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the speed multiplier from Slow/Haste effects.
        /// Deterministic aggregation: Slow reduces, Haste increases.
        /// </summary>
        public float GetSpeedMultiplier()
        {
            float multiplier = 1f;

            for (int i = 0; i < MaxEffects; i++)
            {
                var effect = GetEffect(i);
                if (effect.IsActive)
                {
                    if (effect.Type == StatusEffectType.Slow)
                    {
                        // Slow magnitudes multiply together, so two 0.5 slows give 0.25 before the
                        // floor.
                        multiplier *= effect.Magnitude; // magnitude is already multiplier
                    }
                    else if (effect.Type == StatusEffectType.Haste)
                    {
                        // Haste adds its magnitude to 1 before multiplying. For example, 0.3 gives
                        // ×1.3.
                        multiplier *= 1f + effect.Magnitude; // magnitude is bonus percent
                    }
                }
            }

            // The 0.1 floor also covers a Slow magnitude of zero or below, which would otherwise
            // stop or reverse movement.
            return MathF.Max(0.1f, multiplier); // Never reduce below 10% speed
        }

        /// <summary>
        /// Gets the outgoing damage multiplier provided by active buffs.
        /// Returns 1.0 when no amplification effects are active.
        /// </summary>
        public float GetDamageDealtMultiplier()
        {
            float multiplier = 1f;

            for (int i = 0; i < MaxEffects; i++)
            {
                var effect = GetEffect(i);
                if (!effect.IsActive || effect.Type != StatusEffectType.DamageBoost)
                    continue;

                // Magnitude is treated as a bonus percent (example: 0.35 = +35%).
                float bonus = MathF.Max(0f, effect.Magnitude) * Math.Max(1, effect.StackCount);
                // Each stack scales the bonus linearly. For example, 0.35 × 2 stacks gives ×1.7.
                // Separate DamageBoost slots then multiply together. Negative magnitudes count as
                // zero.
                multiplier *= 1f + bonus;
            }

            return MathF.Max(0f, multiplier);
        }

        /// <summary>
        /// Gets the incoming damage multiplier from active damage reduction effects.
        /// Returns 1.0 when no mitigation effects are active.
        /// </summary>
        public float GetDamageTakenMultiplier()
        {
            float multiplier = 1f;

            for (int i = 0; i < MaxEffects; i++)
            {
                var effect = GetEffect(i);
                if (!effect.IsActive || effect.Type != StatusEffectType.DamageReduction)
                    continue;

                // NaN or infinite magnitudes count as 0. The per-stack percent is clamped to 0..1
                // before it is multiplied by the stack count.
                float reductionPercent = SanitizePercent(effect.Magnitude) * Math.Max(1, effect.StackCount);
                // The total is clamped again after stacking. For example, 0.4 × 3 = 1.2 becomes
                // 1.0, which makes the multiplier 0 (full immunity).
                reductionPercent = Math.Clamp(reductionPercent, 0f, 1f);
                // Separate reduction slots multiply. For example, 0.5 and 0.5 give 0.25 taken, not
                // 0.
                multiplier *= 1f - reductionPercent;
            }

            return Math.Clamp(multiplier, 0f, 1f);
        }

        /// <summary>
        /// Deterministic serialization of all 8 effects.
        /// </summary>
        public void Serialize(Span<byte> buffer, ref int offset)
        {
            // The byte order is fixed for lockstep replay. Deserialize must read the same fields
            // in the same order: core block, counters, provenance block, then periodic block.
            for (int i = 0; i < MaxEffects; i++)
            {
                var effect = GetEffect(i);
                Determinism.DeterministicSerializer.WriteByte(buffer, ref offset, (byte)effect.Type);
                Determinism.DeterministicSerializer.WriteInt32(buffer, ref offset, effect.SourceEntityId);
                Determinism.DeterministicSerializer.WriteInt32(buffer, ref offset, effect.RemainingTicks);
                Determinism.DeterministicSerializer.WriteSingle(buffer, ref offset, effect.Magnitude);
                // StackCount is clamped into one byte. Values above 255 are written as 255 and
                // come back as 255.
                Determinism.DeterministicSerializer.WriteByte(buffer, ref offset, (byte)Math.Clamp(effect.StackCount, 0, 255));
            }

            // Counters sit between the core block and the extension blocks. Moving them would
            // shift every later offset.
            Determinism.DeterministicSerializer.WriteInt32(buffer, ref offset, ActiveCount);
            Determinism.DeterministicSerializer.WriteInt32(buffer, ref offset, LastMutatedTick);

            // Extension block (still fixed-size): provenance + periodic metadata.
            for (int i = 0; i < MaxEffects; i++)
            {
                var effect = GetEffect(i);
                Determinism.DeterministicSerializer.WriteInt32(buffer, ref offset, effect.SourceSkillId);
                Determinism.DeterministicSerializer.WriteByte(buffer, ref offset, (byte)effect.ScalingMode);
                Determinism.DeterministicSerializer.WriteSingle(buffer, ref offset, effect.SourceOutputMultiplier);
            }

            for (int i = 0; i < MaxEffects; i++)
            {
                var effect = GetEffect(i);
                Determinism.DeterministicSerializer.WriteInt32(buffer, ref offset, effect.PeriodicPulsesRemaining);
                Determinism.DeterministicSerializer.WriteInt32(buffer, ref offset, effect.PeriodicPulseCountdownTicks);
            }
        }

        /// <summary>
        /// Maps non-finite input to 0 and clamps the rest to 0..1.
        /// </summary>
        private static float SanitizePercent(float value)
        {
            if (!float.IsFinite(value))
                return 0f;

            return Math.Clamp(value, 0f, 1f);
        }

        /// <summary>
        /// Deterministic deserialization of all 8 effects.
        /// </summary>
        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            for (int i = 0; i < MaxEffects; i++)
            {
                // This first pass rebuilds each slot from the core fields only. The extension
                // fields start at their defaults, and the later passes fill them in through
                // GetEffect/SetEffect.
                var effect = new StatusEffectInstance
                {
                    Type = (StatusEffectType)Determinism.DeterministicSerializer.ReadByte(buffer, ref offset),
                    SourceEntityId = Determinism.DeterministicSerializer.ReadInt32(buffer, ref offset),
                    RemainingTicks = Determinism.DeterministicSerializer.ReadInt32(buffer, ref offset),
                    Magnitude = Determinism.DeterministicSerializer.ReadSingle(buffer, ref offset),
                    StackCount = Determinism.DeterministicSerializer.ReadByte(buffer, ref offset)
                };

                SetEffect(i, effect);
            }

            ActiveCount = Determinism.DeterministicSerializer.ReadInt32(buffer, ref offset);
            LastMutatedTick = Determinism.DeterministicSerializer.ReadInt32(buffer, ref offset);

            // The extension passes read onto the slots already restored above. They must run after
            // the core pass, in the same order Serialize wrote them.
            for (int i = 0; i < MaxEffects; i++)
            {
                var effect = GetEffect(i);
                effect.SourceSkillId = Determinism.DeterministicSerializer.ReadInt32(buffer, ref offset);
                effect.ScalingMode = (DamageScalingMode)Determinism.DeterministicSerializer.ReadByte(buffer, ref offset);
                effect.SourceOutputMultiplier = Determinism.DeterministicSerializer.ReadSingle(buffer, ref offset);
                SetEffect(i, effect);
            }

            for (int i = 0; i < MaxEffects; i++)
            {
                var effect = GetEffect(i);
                effect.PeriodicPulsesRemaining = Determinism.DeterministicSerializer.ReadInt32(buffer, ref offset);
                effect.PeriodicPulseCountdownTicks = Determinism.DeterministicSerializer.ReadInt32(buffer, ref offset);
                SetEffect(i, effect);
            }
        }

        /// <summary>
        /// Returns total serialized size.
        /// 8 effects × (1+4+4+4+1) + (4+4) + 8×(4+1+4) + 8×(4+4) = 112 + 8 + 72 + 64 = 256 bytes.
        /// </summary>
        public int GetSerializedSize() => 256;
    }

    /// <summary>
    /// Extension methods for StatusEffectType categories.
    /// </summary>
    public static class StatusEffectTypeExtensions
    {
        /// <summary>
        /// Returns true for debuff effects.
        /// </summary>
        public static bool IsDebuff(this StatusEffectType type)
        {
            // This relies on the enum order: every value between None and Haste is a debuff.
            // Adding a type in the wrong position changes its category.
            return type > StatusEffectType.None && type < StatusEffectType.Haste;
        }

        /// <summary>
        /// Returns true for buff effects.
        /// </summary>
        public static bool IsBuff(this StatusEffectType type)
        {
            // Every value from Haste upward counts as a buff, including any types added after it.
            return type >= StatusEffectType.Haste;
        }

        /// <summary>
        /// Returns true for effects that prevent movement.
        /// </summary>
        public static bool PreventsMovement(this StatusEffectType type)
        {
            // Stun blocks both movement and attacking, while Root blocks movement only.
            return type == StatusEffectType.Stun || type == StatusEffectType.Root;
        }

        /// <summary>
        /// Returns true for effects that prevent attacking.
        /// </summary>
        public static bool PreventsAttacking(this StatusEffectType type)
        {
            return type == StatusEffectType.Stun;
        }

        /// <summary>
        /// Returns true for damage-over-time effects.
        /// </summary>
        public static bool IsDamageOverTime(this StatusEffectType type)
        {
            return type == StatusEffectType.Burn || type == StatusEffectType.Poison;
        }
    }
}
