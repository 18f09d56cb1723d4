/*
 * Pins the engine's rules one at a time: how a metric vector maps to a relationship state, how an
 * attack on an ally is handled, which states decay and how fast, and how states and personalities
 * shape behaviour hints, including their packed Q8 form. Each test builds its own engine, seeds a
 * single relationship, and reads the result back through TryGetRelationship or TryCalculateHint.
 */
using RelationshipEngine.Core;
using RelationshipEngine.Social;

namespace RelationshipEngineSpecs;

public class StateThresholdTests
{
    /// <summary>
    /// The vectors sit on either side of thresholds. Anger 0.9 is Rage with suspicion 0.65 but only
    /// Suspicious with 0.6. Strong positive metrics give Ally, but anger 0.6 drops them to
    /// Friendly. Suspicion 0.24 alone is Suspicious while 0.23 stays Neutral, and fear 0.36 alone
    /// is also Suspicious.
    /// </summary>
    public static TheoryData<SocialMetricVector, RelationshipStateType> Cases() => new()
    {
        // bond, trust, fear, respect, gratitude, anger, suspicion
        { new(0f, 0f, 0f, 0f, 0f, 0.9f, 0.65f), RelationshipStateType.Rage },
        { new(0f, 0f, 0f, 0f, 0f, 0.9f, 0.6f), RelationshipStateType.Suspicious },
        { new(0f, 0f, 0.2f, 0f, 0f, 0.84f, 0.78f), RelationshipStateType.Hostile },
        { new(1f, 1f, 0f, 1f, 1f, 0f, 0f), RelationshipStateType.Ally },
        { new(1f, 1f, 0f, 1f, 1f, 0.6f, 0f), RelationshipStateType.Friendly },
        { new(0.5f, 0.5f, 0f, 0.5f, 0f, 0f, 0f), RelationshipStateType.Friendly },
        { new(0f, 0f, 0f, 0f, 0f, 0f, 0.24f), RelationshipStateType.Suspicious },
        { new(0f, 0f, 0.36f, 0f, 0f, 0f, 0f), RelationshipStateType.Suspicious },
        { new(0f, 0f, 0f, 0f, 0f, 0f, 0.23f), RelationshipStateType.Neutral },
    };

    [Theory]
    [MemberData(nameof(Cases))]
    public void Metrics_ResolveToTheExpectedState(SocialMetricVector metrics, RelationshipStateType expected)
    {
        using var engine = new SocialRelationshipEngine();
        // The relationship is seeded from raw metrics rather than a named state, so the resulting
        // state comes from the thresholds alone.
        engine.SetRelationshipMetrics(1, 2, metrics);
        engine.TryGetRelationship(1, 2, out var view);
        Assert.Equal(expected, view!.State);
    }

    [Fact]
    public void AttackOnAnAlly_IsABetrayalThatFreezes()
    {
        using var engine = new SocialRelationshipEngine();
        // Entity 2 regards 1 as an ally, so 1 attacking 2 counts on 2→1 as a betrayal: the
        // Betrayed flag is set, the relationship freezes, and the betrayal count becomes 1.
        engine.DefineRelationship(2, 1, RelationshipStateType.Ally);
        engine.RecordSignal(new AttackSignal(1, 2, 20f));
        engine.TryGetRelationship(2, 1, out var view);
        Assert.True(view!.Emotions.HasFlag(EmotionalAffinity.Betrayed));
        Assert.True(view.IsFrozen);
        Assert.Equal(1, view.Betrayals);
    }
}

public class DecayRuleTests
{
    /// <summary>
    /// Each call builds a fresh ActionCombat engine and defines 1→2 in the given state. The
    /// optional action runs before the idle time, so its effects are exposed to decay too.
    /// </summary>
    private static RelationshipView After(RelationshipStateType state, TimeSpan idle, Action<SocialRelationshipEngine>? act = null)
    {
        using var engine = new SocialRelationshipEngine(SocialRelationshipEnginePresets.CreateActionCombat());
        engine.DefineRelationship(1, 2, state);
        act?.Invoke(engine);
        engine.Advance(idle);
        engine.TryGetRelationship(1, 2, out var view);
        return view!;
    }

    [Fact]
    public void Decay_SparesRageAndFrozenAndSlowsForAllies()
    {
        Assert.Equal(RelationshipStateType.Rage, After(RelationshipStateType.Rage, TimeSpan.FromMinutes(5)).State);
        // The attack by 2 on its ally 1 freezes 1→2, and five idle minutes later the relationship
        // still has not decayed to Neutral.
        var frozen = After(RelationshipStateType.Ally, TimeSpan.FromMinutes(5), e => e.RecordSignal(new AttackSignal(2, 1, 5f)));
        Assert.True(frozen.IsFrozen);
        Assert.NotEqual(RelationshipStateType.Neutral, frozen.State);

        // Each state is measured against its own zero-idle baseline, so the bond lost over the
        // same 31 s must be smaller for Ally than for Friendly.
        var ally = After(RelationshipStateType.Ally, TimeSpan.FromSeconds(31));
        var allyStart = After(RelationshipStateType.Ally, TimeSpan.Zero);
        var friend = After(RelationshipStateType.Friendly, TimeSpan.FromSeconds(31));
        var friendStart = After(RelationshipStateType.Friendly, TimeSpan.Zero);
        Assert.True(allyStart.Bond - ally.Bond < friendStart.Bond - friend.Bond);
    }
}

public class HintRuleTests
{
    /// <summary>
    /// Asserts that a hint exists for 1 toward 2 in a freshly defined state, optionally shaped by a
    /// personality.
    /// </summary>
    private static RelationshipBehaviorHint HintFor(RelationshipStateType state, Personality? personality = null)
    {
        using var engine = new SocialRelationshipEngine();
        engine.DefineRelationship(1, 2, state);
        Assert.True(engine.TryCalculateHint(1, 2, personality, out var hint));
        return hint;
    }

    [Fact]
    public void ShouldAttack_IsVetoedByHighAvoidance()
    {
        // Raising the fourth value from 0.74 to 0.75, with the others fixed, turns ShouldAttack
        // off, so the veto begins at 0.75. The ShouldProtect pair shows that a high second value
        // does not make up for a first value of 0.3.
        Assert.True(new RelationshipBehaviorHint(0f, 0f, 0.9f, 0.74f, 0.5f).ShouldAttack());
        Assert.False(new RelationshipBehaviorHint(0f, 0f, 0.9f, 0.75f, 0.5f).ShouldAttack());
        Assert.False(new RelationshipBehaviorHint(0.3f, 0.9f, 0f, 0f, 0.5f).ShouldProtect());
        Assert.True(new RelationshipBehaviorHint(0.35f, 0.55f, 0f, 0f, 0.5f).ShouldProtect());
    }

    [Fact]
    public void StateHints_RankRageAboveHostileAndAlliesAsProtected()
    {
        var rage = HintFor(RelationshipStateType.Rage);
        var hostile = HintFor(RelationshipStateType.Hostile);
        var neutral = HintFor(RelationshipStateType.Neutral);
        var ally = HintFor(RelationshipStateType.Ally);

        Assert.True(rage.Aggression >= hostile.Aggression && hostile.Aggression > neutral.Aggression);
        Assert.True(rage.ShouldAttack() && hostile.ShouldAttack() && !neutral.ShouldAttack());
        Assert.True(ally.ShouldProtect() && !ally.ShouldAttack());
        Assert.True(ally.Confidence > neutral.Confidence);
        // The same hostile relationship yields more avoidance for a cautious personality than for
        // a brave one.
        Assert.True(HintFor(RelationshipStateType.Hostile, Personality.Cautious).Avoidance > HintFor(RelationshipStateType.Hostile, Personality.Brave).Avoidance);
    }

    [Fact]
    public void Q8Form_RoundTripsWithinOneStep()
    {
        var hint = HintFor(RelationshipStateType.Hostile);
        // Packs the hint into the Q8 form and back. Each value may drift by at most one
        // quantization step, 1 / BehaviorHintQ8.One.
        var back = BehaviorHintQ8.FromHint(hint).ToHint();
        Assert.Equal(hint.Aggression, back.Aggression, 1f / BehaviorHintQ8.One);
        Assert.Equal(hint.Avoidance, back.Avoidance, 1f / BehaviorHintQ8.One);
    }
}
