/*
 * Keeps the v1 type names in the root namespace working by deriving from, or wrapping, the Core
 * engine, options and builder types. Every member forwards to its Core counterpart, and the
 * mutators return this typed as the legacy class so chained v1 calls keep the legacy type. The
 * Obsolete attributes raise compiler warnings, and EditorBrowsable Never hides the types from
 * editor completion.
 */
using System;
using System.Collections.Generic;
using RelationshipEngine.Core;
using RelationshipEngine.GameFramework;
using RelationshipEngine.Social;

namespace RelationshipEngine;

/// <summary>
/// Legacy v1 compatibility class. Prefer <see cref="Core.SocialRelationshipEngine"/>.
/// Identical engine surface — this is a rename alias for the v1.0 migration window.
/// </summary>
[Obsolete("Use RelationshipEngine.Core.SocialRelationshipEngine instead.")]
[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
public class SocialRelationshipEngine : Core.SocialRelationshipEngine, ISocialRelationshipEngine
{
    /// <summary>
    /// Both constructors only forward to the Core engine constructors.
    /// </summary>
    public SocialRelationshipEngine() : base() { }
    public SocialRelationshipEngine(Core.SocialRelationshipEngineOptions options) : base(options) { }
}

/// <summary>
/// Legacy v1 options mutator. Prefer <see cref="Core.SocialRelationshipEngineOptions"/>.
/// </summary>
[Obsolete("Use RelationshipEngine.Core.SocialRelationshipEngineOptions instead.")]
[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
public class SocialRelationshipEngineOptions : Core.SocialRelationshipEngineOptions
{
    public SocialRelationshipEngineOptions() : base() { }
    public SocialRelationshipEngineOptions(Core.SocialRelationshipEngineOptions other) : base(other) { }
    /// <summary>
    /// Uses the constructor that takes another options object, so the result is the legacy type
    /// rather than the Core type.
    /// </summary>
    public SocialRelationshipEngineOptions Clone() => new SocialRelationshipEngineOptions(this);

    /// <summary>
    /// This hides the base method rather than overriding it, so a call through a Core-typed
    /// reference runs the base version and returns the base method's type.
    /// </summary>
    public SocialRelationshipEngineOptions RegisterProfile(SocialEventProfile profile)
    {
        base.RegisterProfile(profile);
        return this;
    }

    /// <summary>
    /// includeDefaults is passed straight to the base method.
    /// </summary>
    public SocialRelationshipEngineOptions ReplaceProfiles(
        IEnumerable<SocialEventProfile> profiles,
        bool includeDefaults = true)
    {
        base.ReplaceProfiles(profiles, includeDefaults);
        return this;
    }
}

/// <summary>
/// Legacy v1 builder. Prefer <see cref="Core.SocialRelationshipEngineBuilder"/>.
/// </summary>
[Obsolete("Use RelationshipEngine.Core.SocialRelationshipEngineBuilder instead.")]
[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
public class SocialRelationshipEngineBuilder
{
    /// <summary>
    /// All builder configuration lives in this Core builder, and every With method forwards to it.
    /// </summary>
    private readonly Core.SocialRelationshipEngineBuilder _inner;

    /// <summary>
    /// This constructor is protected so that RelationshipEngineBuilder can derive from the class
    /// while outside code uses Create.
    /// </summary>
    protected SocialRelationshipEngineBuilder()
        : this(Core.SocialRelationshipEngineBuilder.Create())
    {
    }

    private SocialRelationshipEngineBuilder(Core.SocialRelationshipEngineBuilder inner)
    {
        _inner = inner;
    }

    public static SocialRelationshipEngineBuilder Create() => new SocialRelationshipEngineBuilder();

    public SocialRelationshipEngineBuilder WithOptions(Core.SocialRelationshipEngineOptions options)
    {
        _inner.WithOptions(options);
        return this;
    }

    public SocialRelationshipEngineBuilder WithSocialThreatConfig(SocialThreatConfig config)
    {
        _inner.WithSocialThreatConfig(config);
        return this;
    }

    public SocialRelationshipEngineBuilder WithDecay(DecayConfig config)
    {
        _inner.WithDecay(config);
        return this;
    }

    public SocialRelationshipEngineBuilder WithMaxHistorySize(int maxSize)
    {
        _inner.WithMaxHistorySize(maxSize);
        return this;
    }

    public SocialRelationshipEngineBuilder WithoutHistory()
    {
        _inner.WithoutHistory();
        return this;
    }

    public SocialRelationshipEngineBuilder WithSignalProcessor(ISignalProcessor processor)
    {
        _inner.WithSignalProcessor(processor);
        return this;
    }

    public SocialRelationshipEngineBuilder ConfigureFilter(Action<SignalFilter> configure)
    {
        _inner.ConfigureFilter(configure);
        return this;
    }

    public SocialRelationshipEngineBuilder WithEventSubscriber(IRelationshipEngineObserver subscriber)
    {
        _inner.WithEventSubscriber(subscriber);
        return this;
    }

    /// <summary>
    /// The explicit cast throws InvalidCastException if the subscriber does not also implement
    /// IRelationshipEngineObserver. A null subscriber passes through as null.
    /// </summary>
    [Obsolete("Use WithEventSubscriber(RelationshipEngine.Core.IRelationshipEngineObserver) instead.")]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public SocialRelationshipEngineBuilder WithEventSubscriber(ISignalEvent subscriber)
        => WithEventSubscriber((IRelationshipEngineObserver)subscriber);

    public SocialRelationshipEngineBuilder WithPersonality(IPersonalityProvider provider)
    {
        _inner.WithPersonality(provider);
        return this;
    }

    public SocialRelationshipEngineBuilder WithMemory(MemoryConfig config)
    {
        _inner.WithMemory(config);
        return this;
    }

    public SocialRelationshipEngineBuilder WithTickConfig(TickConfig config)
    {
        _inner.WithTickConfig(config);
        return this;
    }

    public SocialRelationshipEngineBuilder WithoutMemory()
    {
        _inner.WithoutMemory();
        return this;
    }

    public SocialRelationshipEngineBuilder WithProfile(SocialEventProfile profile)
    {
        _inner.WithProfile(profile);
        return this;
    }

    /// <summary>
    /// The legacy engine is built from BuildOptionsClone, and then ApplyTo applies the rest of the
    /// inner builder's setup to that existing instance, so the engine has to exist first.
    /// </summary>
    public SocialRelationshipEngine Build()
    {
        var engine = new SocialRelationshipEngine(_inner.BuildOptionsClone());
        _inner.ApplyTo(engine);
        return engine;
    }
}

/// <summary>
/// Legacy v1 builder factory. Prefer <see cref="Core.SocialRelationshipEngineBuilder" />.
/// </summary>
[Obsolete("Use RelationshipEngine.Core.SocialRelationshipEngineBuilder instead.")]
[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
public sealed class RelationshipEngineBuilder : SocialRelationshipEngineBuilder
{
    /// <summary>
    /// The private constructor and the hiding Create make RelationshipEngineBuilder.Create return
    /// the derived sealed type.
    /// </summary>
    private RelationshipEngineBuilder() { }
    public static new RelationshipEngineBuilder Create() => new RelationshipEngineBuilder();
}
