namespace TheChallenger.Contracts;

/// <summary>Health, damage and experience multipliers of a creature rank; Radius scales its body.</summary>
public readonly record struct RankMultipliers(float Hp, float Damage, float Xp, float Radius = 1f)
{
    public float Health => Hp;
}

/// <summary>
/// One of the rules' three size buckets: Scale is the body size (its radius factor), the others
/// multiply health, damage, experience and move speed.
/// </summary>
public readonly record struct SizeBucket(float Scale, float Hp, float Damage, float Xp, float Speed = 1f)
{
    public float Health => Hp;

    public float Radius => Scale;
}
