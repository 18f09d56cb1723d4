/*
 * Accumulates engine settings through chained calls and builds a configured
 * SocialRelationshipEngine. Config objects are cloned on entry, except the personality provider,
 * and Build hands the engine a clone of the accumulated options. Filter actions, signal processors
 * and observers are kept in separate lists outside the options and applied after construction by
 * ApplyTo.
 */
using System.ComponentModel;
using CoreSocialEventProfile = RelationshipEngine.Core.SocialEventProfile;
using CoreSocialRelationshipEngine = RelationshipEngine.Core.SocialRelationshipEngine;
using CoreSocialRelationshipEngineOptions = RelationshipEngine.Core.SocialRelationshipEngineOptions;
using CoreSignalFilter = RelationshipEngine.Core.SignalFilter;
using RelationshipEngine.Social;
using SocialBehaviorHintConfig = RelationshipEngine.Social.BehaviorHintConfig;
using SocialThreatConfig = RelationshipEngine.Social.SocialThreatConfig;

namespace RelationshipEngine.Core;

/// <summary>
/// The protected constructor means instances come from Create or from subclasses.
/// </summary>
public class SocialRelationshipEngineBuilder
{
    /// <summary>
    /// Starts from default options; every With call edits this object in place, except WithOptions,
    /// which replaces it.
    /// </summary>
    SocialRelationshipEngineOptions _options = new();

    readonly List<ISignalProcessor> _processors = new();
    readonly List<Action<CoreSignalFilter>> _filterConfigs = new();
    readonly List<IRelationshipEngineObserver> _eventSubscribers = new();

    protected SocialRelationshipEngineBuilder()
    {
    }

    public static SocialRelationshipEngineBuilder Create()
    {
        return new SocialRelationshipEngineBuilder();
    }

    /// <summary>
    /// Replacing the options discards every earlier per-config call such as WithDecay or
    /// WithProfile. The filter, processor and subscriber lists are unaffected, so order matters
    /// when mixing this with other With calls.
    /// </summary>
    public SocialRelationshipEngineBuilder WithOptions(SocialRelationshipEngineOptions options)
    {
        _options = options?.Clone() ?? throw new ArgumentNullException(nameof(options));
        return this;
    }

    public SocialRelationshipEngineBuilder WithSocialThreatConfig(SocialThreatConfig config)
    {
        _options.SocialThreatConfig = config?.Clone() ?? throw new ArgumentNullException(nameof(config));
        return this;
    }

    public SocialRelationshipEngineBuilder WithDecay(DecayConfig config)
    {
        _options.DecayConfig = config?.Clone() ?? throw new ArgumentNullException(nameof(config));
        return this;
    }

    public SocialRelationshipEngineBuilder WithRelationshipStateConfig(RelationshipStateConfig config)
    {
        _options.RelationshipStateConfig = config?.Clone() ?? throw new ArgumentNullException(nameof(config));
        return this;
    }

    public SocialRelationshipEngineBuilder WithEventProcessingConfig(SocialEventProcessingConfig config)
    {
        _options.EventProcessingConfig = config?.Clone() ?? throw new ArgumentNullException(nameof(config));
        return this;
    }

    public SocialRelationshipEngineBuilder WithBehaviorHintConfig(SocialBehaviorHintConfig config)
    {
        _options.BehaviorHintConfig = config?.Clone() ?? throw new ArgumentNullException(nameof(config));
        return this;
    }

    public SocialRelationshipEngineBuilder WithObservationConfig(RelationshipObservationConfig config)
    {
        _options.ObservationConfig = config?.Clone() ?? throw new ArgumentNullException(nameof(config));
        return this;
    }

    /// <summary>
    /// Negative sizes clamp to zero; for example, -5 becomes 0.
    /// </summary>
    public SocialRelationshipEngineBuilder WithMaxHistorySize(int maxSize)
    {
        _options.MaxSignalHistory = Math.Max(0, maxSize);
        return this;
    }

    public SocialRelationshipEngineBuilder WithoutHistory()
    {
        _options.TrackSignalHistory = false;
        return this;
    }

    public SocialRelationshipEngineBuilder WithSignalProcessor(ISignalProcessor processor)
    {
        _processors.Add(processor ?? throw new ArgumentNullException(nameof(processor)));
        return this;
    }

    public SocialRelationshipEngineBuilder ConfigureFilter(Action<CoreSignalFilter> configure)
    {
        _filterConfigs.Add(configure ?? throw new ArgumentNullException(nameof(configure)));
        return this;
    }

    public SocialRelationshipEngineBuilder WithEventSubscriber(IRelationshipEngineObserver subscriber)
    {
        _eventSubscribers.Add(subscriber ?? throw new ArgumentNullException(nameof(subscriber)));
        return this;
    }

    /// <summary>
    /// The cast throws InvalidCastException for a non-null subscriber that does not implement
    /// IRelationshipEngineObserver. A null subscriber passes the cast and is rejected by the
    /// overload it forwards to.
    /// </summary>
    [Obsolete("Use WithEventSubscriber(IRelationshipEngineObserver) instead.")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public SocialRelationshipEngineBuilder WithEventSubscriber(ISignalEvent subscriber)
    {
        return WithEventSubscriber((IRelationshipEngineObserver)subscriber);
    }

    /// <summary>
    /// Stored by reference without cloning, so every engine built here shares the caller's
    /// provider.
    /// </summary>
    public SocialRelationshipEngineBuilder WithPersonality(IPersonalityProvider provider)
    {
        _options.PersonalityProvider = provider ?? throw new ArgumentNullException(nameof(provider));
        return this;
    }

    public SocialRelationshipEngineBuilder WithMemory(MemoryConfig config)
    {
        _options.MemoryConfig = config?.Clone() ?? throw new ArgumentNullException(nameof(config));
        return this;
    }

    public SocialRelationshipEngineBuilder WithTickConfig(TickConfig config)
    {
        _options.TickConfig = config?.Clone() ?? throw new ArgumentNullException(nameof(config));
        return this;
    }

    /// <summary>
    /// Last call wins between this and WithMemory, since both assign the same option.
    /// </summary>
    public SocialRelationshipEngineBuilder WithoutMemory()
    {
        _options.MemoryConfig = MemoryConfig.Disabled;
        return this;
    }

    /// <summary>
    /// Goes straight into the current options, so a later WithOptions call drops it.
    /// </summary>
    public SocialRelationshipEngineBuilder WithProfile(CoreSocialEventProfile profile)
    {
        _options.RegisterProfile(profile);
        return this;
    }

    /// <summary>
    /// Each call builds a new engine. Filter actions run again for each engine, and the same
    /// processor and subscriber instances are attached to each one.
    /// </summary>
    public CoreSocialRelationshipEngine Build()
    {
        CoreSocialRelationshipEngine engine = new(BuildOptionsClone());
        ApplyTo(engine);
        return engine;
    }

    internal CoreSocialRelationshipEngineOptions BuildOptionsClone()
    {
        return _options.Clone();
    }

    /// <summary>
    /// Filters are configured first, then processors are added in registration order, then
    /// observers are subscribed.
    /// </summary>
    internal void ApplyTo(CoreSocialRelationshipEngine engine)
    {
        ArgumentNullException.ThrowIfNull(engine);

        foreach (Action<CoreSignalFilter> filterConfig in _filterConfigs)
            filterConfig(engine.Filter);

        foreach (ISignalProcessor processor in _processors)
            engine.Pipeline.AddProcessor(processor);

        foreach (IRelationshipEngineObserver subscriber in _eventSubscribers)
            engine.Subscribe(subscriber);
    }

}
