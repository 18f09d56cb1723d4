namespace CombatCore.Skills;

/// <summary>
/// Picks which growth formulas get applied to a skill's effects when the skill
/// levels up.
/// </summary>
public enum SkillLevelProfile : byte
{
    /// <summary>Damage / mana cost / cooldown all scale with level.</summary>
    Offensive = 0,

    /// <summary>Cooldown + duration scale with level.</summary>
    Utility = 1,

    /// <summary>Heal + buff potency + cooldown scale with level.</summary>
    Sustain = 2,

    /// <summary>Numbers stay put; level is cosmetic.</summary>
    Fixed = 3,
}
