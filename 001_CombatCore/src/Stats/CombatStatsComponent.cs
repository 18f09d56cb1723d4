using System;
using System.Runtime.CompilerServices;
using CombatCore.Determinism;
using CombatCore.Damage;

namespace CombatCore.Stats
{
    /// <summary>
    /// ECS component for entity combat statistics.
    /// Deterministic serialization.
    /// </summary>
    public struct CombatStatsComponent : IDeterministicSerializable
    {
        /// <summary>
        /// Field order here must match Serialize and Deserialize exactly. The byte layout follows
        /// declaration order only because those methods list the fields in the same sequence.
        /// </summary>
        public float Attack;

        /// <summary>Physical defense.</summary>
        public float Defense;

        /// <summary>Magical power.</summary>
        public float MagicPower;

        /// <summary>Magical resistance.</summary>
        public float MagicResistance;

        /// <summary>Fire resistance (0-1).</summary>
        public float FireResistance;

        /// <summary>Ice resistance (0-1).</summary>
        public float IceResistance;

        /// <summary>Lightning resistance (0-1).</summary>
        public float LightningResistance;

        /// <summary>Poison resistance (0-1).</summary>
        public float PoisonResistance;

        /// <summary>Holy resistance (0-1).</summary>
        public float HolyResistance;

        /// <summary>Shadow resistance (0-1).</summary>
        public float ShadowResistance;

        /// <summary>Critical strike chance (0-1).</summary>
        public float CriticalChance;

        /// <summary>Critical damage multiplier.</summary>
        public float CriticalMultiplier;

        /// <summary>Attack speed multiplier (affects timing, not damage).</summary>
        public float AttackSpeed;

        /// <summary>Life steal percentage (0-1).</summary>
        public float LifeStealPercent;

        /// <summary>Armor penetration (0-1, flat reduction of defense).</summary>
        public float ArmorPenetration;

        /// <summary>Spell penetration (0-1, flat reduction of magic resistance).</summary>
        public float SpellPenetration;

        /// <summary>Damage amplification (0-1, additive).</summary>
        public float DamageAmplification;

        /// <summary>Damage reduction (0-1, additive from armor).</summary>
        public float DamageReduction;

        /// <summary>Thorns damage (reflected to attacker).</summary>
        public float Thorns;

        /// <summary>
        /// Creates combat stats with sensible defaults.
        /// </summary>
        public static CombatStatsComponent Default => new CombatStatsComponent
        {
            Attack = 10f,
            Defense = 5f,
            MagicPower = 0f,
            MagicResistance = 0f,
            FireResistance = 0f,
            IceResistance = 0f,
            LightningResistance = 0f,
            PoisonResistance = 0f,
            HolyResistance = 0f,
            ShadowResistance = 0f,
            CriticalChance = 0.05f,
            CriticalMultiplier = 1.5f,
            AttackSpeed = 1f,
            LifeStealPercent = 0f,
            ArmorPenetration = 0f,
            SpellPenetration = 0f,
            DamageAmplification = 0f,
            DamageReduction = 0f,
            Thorns = 0f,
        };

        /// <summary>
        /// Creates neutral combat stats (zeros, with unit multipliers).
        /// </summary>
        public static CombatStatsComponent Neutral => new CombatStatsComponent
        {
            Attack = 0f,
            Defense = 0f,
            MagicPower = 0f,
            MagicResistance = 0f,
            FireResistance = 0f,
            IceResistance = 0f,
            LightningResistance = 0f,
            PoisonResistance = 0f,
            HolyResistance = 0f,
            ShadowResistance = 0f,
            CriticalChance = 0f,
            CriticalMultiplier = 1f,
            AttackSpeed = 1f,
            LifeStealPercent = 0f,
            ArmorPenetration = 0f,
            SpellPenetration = 0f,
            DamageAmplification = 0f,
            DamageReduction = 0f,
            Thorns = 0f,
        };

        /// <summary>
        /// Deterministically serializes this component.
        /// </summary>
        public void Serialize(Span<byte> buffer, ref int offset)
        {
            // The write order is the wire format. Inserting, removing or reordering a field
            // changes every later offset and breaks replay compatibility with existing data.
            // GetSerializedSize (76) must also change.
            DeterministicSerializer.WriteSingle(buffer, ref offset, Attack);
            DeterministicSerializer.WriteSingle(buffer, ref offset, Defense);
            DeterministicSerializer.WriteSingle(buffer, ref offset, MagicPower);
            DeterministicSerializer.WriteSingle(buffer, ref offset, MagicResistance);
            DeterministicSerializer.WriteSingle(buffer, ref offset, FireResistance);
            DeterministicSerializer.WriteSingle(buffer, ref offset, IceResistance);
            DeterministicSerializer.WriteSingle(buffer, ref offset, LightningResistance);
            DeterministicSerializer.WriteSingle(buffer, ref offset, PoisonResistance);
            DeterministicSerializer.WriteSingle(buffer, ref offset, HolyResistance);
            DeterministicSerializer.WriteSingle(buffer, ref offset, ShadowResistance);
            DeterministicSerializer.WriteSingle(buffer, ref offset, CriticalChance);
            DeterministicSerializer.WriteSingle(buffer, ref offset, CriticalMultiplier);
            DeterministicSerializer.WriteSingle(buffer, ref offset, AttackSpeed);
            DeterministicSerializer.WriteSingle(buffer, ref offset, LifeStealPercent);
            DeterministicSerializer.WriteSingle(buffer, ref offset, ArmorPenetration);
            DeterministicSerializer.WriteSingle(buffer, ref offset, SpellPenetration);
            DeterministicSerializer.WriteSingle(buffer, ref offset, DamageAmplification);
            DeterministicSerializer.WriteSingle(buffer, ref offset, DamageReduction);
            DeterministicSerializer.WriteSingle(buffer, ref offset, Thorns);
        }

        /// <summary>
        /// Deterministically deserializes this component.
        /// </summary>
        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            // The read order must mirror Serialize line for line.
            Attack = DeterministicSerializer.ReadSingle(buffer, ref offset);
            Defense = DeterministicSerializer.ReadSingle(buffer, ref offset);
            MagicPower = DeterministicSerializer.ReadSingle(buffer, ref offset);
            MagicResistance = DeterministicSerializer.ReadSingle(buffer, ref offset);
            FireResistance = DeterministicSerializer.ReadSingle(buffer, ref offset);
            IceResistance = DeterministicSerializer.ReadSingle(buffer, ref offset);
            LightningResistance = DeterministicSerializer.ReadSingle(buffer, ref offset);
            PoisonResistance = DeterministicSerializer.ReadSingle(buffer, ref offset);
            HolyResistance = DeterministicSerializer.ReadSingle(buffer, ref offset);
            ShadowResistance = DeterministicSerializer.ReadSingle(buffer, ref offset);
            CriticalChance = DeterministicSerializer.ReadSingle(buffer, ref offset);
            CriticalMultiplier = DeterministicSerializer.ReadSingle(buffer, ref offset);
            AttackSpeed = DeterministicSerializer.ReadSingle(buffer, ref offset);
            LifeStealPercent = DeterministicSerializer.ReadSingle(buffer, ref offset);
            ArmorPenetration = DeterministicSerializer.ReadSingle(buffer, ref offset);
            SpellPenetration = DeterministicSerializer.ReadSingle(buffer, ref offset);
            DamageAmplification = DeterministicSerializer.ReadSingle(buffer, ref offset);
            DamageReduction = DeterministicSerializer.ReadSingle(buffer, ref offset);
            Thorns = DeterministicSerializer.ReadSingle(buffer, ref offset);
        }

        /// <summary>
        /// Returns the size of serialized data.
        /// </summary>
        public readonly int GetSerializedSize() => 76; // 19 floats × 4 bytes

        /// <summary>
        /// Gets the resistance value for a specific damage type.
        /// </summary>
        public readonly float GetResistance(DamageType type)
        {
            // Physical uses Defense and Magical uses MagicResistance, while the elements use their
            // 0..1 resistances. Callers must treat the two scales differently.
            return type switch
            {
                DamageType.Physical => Defense,
                DamageType.Magical => MagicResistance,
                DamageType.Fire => FireResistance,
                DamageType.Ice => IceResistance,
                DamageType.Lightning => LightningResistance,
                DamageType.Poison => PoisonResistance,
                DamageType.Holy => HolyResistance,
                DamageType.Shadow => ShadowResistance,
                DamageType.True => 0f, // True damage no reduction
                _ => 0f,
            };
        }

        /// <summary>
        /// Sets the resistance value for a specific elemental damage type.
        /// </summary>
        public void SetResistance(DamageType type, float value)
        {
            // Only the elemental types are settable. Physical, Magical, True and any other type
            // are silently ignored, so Defense and MagicResistance must be set directly.
            switch (type)
            {
                case DamageType.Fire:
                    FireResistance = value;
                    break;
                case DamageType.Ice:
                    IceResistance = value;
                    break;
                case DamageType.Lightning:
                    LightningResistance = value;
                    break;
                case DamageType.Poison:
                    PoisonResistance = value;
                    break;
                case DamageType.Holy:
                    HolyResistance = value;
                    break;
                case DamageType.Shadow:
                    ShadowResistance = value;
                    break;
            }
        }
    }

    /// <summary>
    /// Vitals component (health and max health).
    /// Deterministic serialization.
    /// </summary>
    public struct VitalsComponent : IDeterministicSerializable
    {
        /// <summary>Maximum health capacity.</summary>
        public float MaxHealth;

        /// <summary>Current health (clamped to 0..MaxHealth).</summary>
        public float Health;

        /// <summary>
        /// Creates vitals component with the given max and current health.
        /// </summary>
        public VitalsComponent(float maxHealth, float health)
        {
            // The constructor does not clamp. Health may be set outside 0..MaxHealth here, and
            // only ApplyDamage and Heal keep the range.
            MaxHealth = maxHealth;
            Health = health;
        }

        /// <summary>
        /// Gets the health percentage (0-1).
        /// </summary>
        public readonly float HealthPercent => MaxHealth > 0 ? Health / MaxHealth : 0f;

        /// <summary>
        /// Returns true if entity is dead.
        /// </summary>
        public readonly bool IsDead => Health <= 0;

        /// <summary>
        /// Applies damage to vitals (clamps at 0).
        /// </summary>
        public VitalsComponent ApplyDamage(float amount)
        {
            // Negative damage counts as 0, so it cannot be used to heal. Health never drops below
            // 0.
            float newHealth = MathF.Max(0f, Health - MathF.Max(0f, amount));
            return new VitalsComponent(MaxHealth, newHealth);
        }

        /// <summary>
        /// Applies healing to vitals (clamps at MaxHealth).
        /// </summary>
        public VitalsComponent Heal(float amount)
        {
            // Negative healing counts as 0. Health is capped at MaxHealth, but a value already
            // above it is lowered to MaxHealth.
            float newHealth = MathF.Min(MaxHealth, Health + MathF.Max(0f, amount));
            return new VitalsComponent(MaxHealth, newHealth);
        }

        /// <summary>
        /// Creates vitals with health set to full max.
        /// </summary>
        public static VitalsComponent Create(float maxHealth) => new VitalsComponent(maxHealth, MathF.Max(0f, maxHealth));

        /// <summary>
        /// Deterministically serializes this component.
        /// </summary>
        public void Serialize(Span<byte> buffer, ref int offset)
        {
            // Order MaxHealth then Health must match Deserialize.
            DeterministicSerializer.WriteSingle(buffer, ref offset, MaxHealth);
            DeterministicSerializer.WriteSingle(buffer, ref offset, Health);
        }

        /// <summary>
        /// Deterministically deserializes this component.
        /// </summary>
        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            MaxHealth = DeterministicSerializer.ReadSingle(buffer, ref offset);
            Health = DeterministicSerializer.ReadSingle(buffer, ref offset);
        }

        /// <summary>
        /// Returns the size of serialized data.
        /// </summary>
        public readonly int GetSerializedSize() => 8; // 2 floats × 4 bytes
    }
}
