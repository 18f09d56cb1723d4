using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Collections.Generic;
using System.Collections.Concurrent;
using RelationshipEngine.Social;
using RelationshipEngine.Core;

namespace RelationshipEngine.Core;

/// <summary>
/// Thread-safe object pool for reducing GC pressure under high-frequency allocations.
/// </summary>
/// <typeparam name="T">Type of pooled objects.</typeparam>
public class ObjectPool<T> where T : class
{
    /// <summary>
    /// Called whenever the pool is empty, so it may run concurrently on several threads.
    /// </summary>
    private readonly System.Func<T> _factory;
    private readonly ConcurrentBag<T> _pool = new();
    private readonly int _maxSize;
    
    /// <summary>
    /// A maxSize of zero or less means Return never keeps anything, so every Rent calls the
    /// factory.
    /// </summary>
    public ObjectPool(System.Func<T> factory, int maxSize = 256)
    {
        _factory = factory ?? throw new System.ArgumentNullException(nameof(factory));
        _maxSize = maxSize;
    }
    
    public T Rent()
    {
        if (_pool.TryTake(out var item))
        {
            return item;
        }
        return _factory();
    }
    
    /// <summary>
    /// Items beyond the cap are dropped for the garbage collector. Count and Add are separate
    /// steps, so concurrent returns can push the pool slightly past the cap.
    /// </summary>
    public void Return(T item)
    {
        // Null is not rejected here, and a pooled null would later be handed out by Rent.
        if (_pool.Count < _maxSize)
        {
            _pool.Add(item);
        }
    }
}

public class TickConfig
{
    /// <summary>
    /// Builds a new instance on every access, so changing the returned object never alters later
    /// defaults.
    /// </summary>
    public static TickConfig Default => new TickConfig();
    
    /// <summary>
    /// All three properties are value types, so a memberwise copy is fully independent of the
    /// source.
    /// </summary>
    public TickConfig Clone()
    {
        return new TickConfig
        {
            TickRate = TickRate,
            MaxSignalsPerTick = MaxSignalsPerTick,
            DecayCheckInterval = DecayCheckInterval
        };
    }
    
    /// <summary>
    /// Ticks per second. 0 = call TickDeltaTime manually.
    /// </summary>
    public float TickRate { get; set; } = 10f;
    
    /// <summary>
    /// Maximum signals to process per tick. 0 = unlimited.
    /// </summary>
    public int MaxSignalsPerTick { get; set; }
    
    /// <summary>Interval for performing decay checks.</summary>
    public System.TimeSpan DecayCheckInterval { get; set; } = System.TimeSpan.FromSeconds(10);
    
    /// <summary>
    /// Ultra-snappy tick config for competitive or FPS games (30Hz).
    /// </summary>
    public static TickConfig FastPaced => new TickConfig
    {
        TickRate = 30f,
        MaxSignalsPerTick = 100,
        DecayCheckInterval = System.TimeSpan.FromSeconds(5)
    };
    
    /// <summary>
    /// Slow tick config for turn-based RPGs or manual developer control.
    /// </summary>
    public static TickConfig TurnBased => new TickConfig
    {
        TickRate = 0f, // Manual control
        MaxSignalsPerTick = 0,
        DecayCheckInterval = System.TimeSpan.FromMinutes(1)
    };
}

/// <summary>
/// Observer interface for reacting to game events without direct coupling.
/// This keeps the engine a pure data library while allowing game systems to extend behavior.
/// </summary>
public interface IRelationshipEngineObserver
{
    /// <summary>
    /// Called when the top threat emotion for a relationship changes.
    /// Useful for switching combat music, animations, or dialogue states.
    /// </summary>
    void OnEmotionChanged(RelationshipView relationship, EmotionalAffinity oldEmotions, EmotionalAffinity newEmotions);
    
    /// <summary>
    /// Called when social threat level crosses significant thresholds.
    /// </summary>
    void OnThreatUpdated(RelationshipView relationship, float oldThreat, float newThreat);

    /// <summary>
    /// Called when the high-level relationship state changes.
    /// </summary>
    public void OnRelationshipChanged(RelationshipView relationship, RelationshipStateType oldState, RelationshipStateType newState) { }

    /// <summary>
    /// Called after a signal has been fully processed.
    /// </summary>
    void OnSignalProcessed(Signal signal, ISocialRelationshipEngine engine);
}

/// <summary>Old name of the observer contract; its subscribers must also implement IRelationshipEngineObserver.</summary>
public interface ISignalEvent { }

/// <summary>
/// Extensible pipeline for processing signals before and after they reach the engine.
/// Allows developers to intercept, filter, or transform signals at runtime.
/// </summary>
public class SignalPipeline
{
    /// <summary>
    /// Mutated only under _lock; readers never touch this list and use _processorSnapshot instead.
    /// </summary>
    private readonly System.Collections.Generic.List<ISignalProcessor> _processors = new();
    private readonly object _lock = new();
    /// <summary>
    /// Replaced as a whole array and never modified in place, so PreProcess and PostProcess can
    /// iterate without locking while processors are added or removed.
    /// </summary>
    private ISignalProcessor[] _processorSnapshot = System.Array.Empty<ISignalProcessor>();

    /// <summary>
    /// Event fired before a signal is processed.
    /// Signal can be modified inline before reaching the engine.
    /// </summary>
    public event System.Action<Signal> OnBeforeProcess;

    /// <summary>
    /// Event fired after a signal has been processed.
    /// Useful for logging, metrics, or side effects.
    /// </summary>
    public event System.Action<Signal> OnAfterProcess;
    
    /// <summary>
    /// Event fired when a signal was blocked during the pre-process phase.
    /// </summary>
    public event System.Action<Signal, ISignalProcessor> OnSignalBlocked;

    /// <summary>
    /// Add a signal processor to the pipeline.
    /// </summary>
    /// <param name="processor">The processor to add. Processors are executed in order of Priority.</param>
    public void AddProcessor(ISignalProcessor processor)
    {
        System.ArgumentNullException.ThrowIfNull(processor);
        
        lock (_lock)
        {
            _processors.Add(processor);
            // Re-sorting after every add keeps ascending Priority order. List.Sort is not stable,
            // so processors with equal Priority may swap relative order.
            _processors.Sort((a, b) => a.Priority.CompareTo(b.Priority));
            RefreshSnapshotUnsafe();
        }
    }

    /// <summary>
    /// Remove a signal processor from the pipeline.
    /// </summary>
    /// <param name="processor">The processor to remove.</param>
    /// <returns>True if removed.</returns>
    public bool RemoveProcessor(ISignalProcessor processor)
    {
        System.ArgumentNullException.ThrowIfNull(processor);
        
        lock (_lock)
        {
            bool removed = _processors.Remove(processor);
            if (removed)
            {
                RefreshSnapshotUnsafe();
            }
            return removed;
        }
    }
    
    /// <summary>
    /// Get all active processors of a specific type.
    /// </summary>
    public System.Collections.Generic.IEnumerable<T> GetProcessors<T>() where T : ISignalProcessor
    {
        // Reads the reference once so the loop sees a consistent array even if a writer swaps in a
        // new one.
        var snapshot = _processorSnapshot;
        System.Collections.Generic.List<T> matches = null;
        for (int i = 0; i < snapshot.Length; i++)
        {
            if (snapshot[i] is T typed)
            {
                matches ??= new System.Collections.Generic.List<T>();
                matches.Add(typed);
            }
        }

        // Returns a copy, so callers cannot alter the pipeline through the result.
        return matches != null ? matches.ToArray() : System.Array.Empty<T>();
    }

    /// <summary>
    /// Execute the pre-processing pipeline.
    /// Returns false if the signal was blocked by any processor.
    /// </summary>
    public bool PreProcess(Signal signal)
    {
        // Fires before any processor runs, so handlers also see signals that end up blocked.
        OnBeforeProcess?.Invoke(signal);
        var snapshot = _processorSnapshot;
        
        foreach (var processor in snapshot)
        {
            // Stops at the first processor that returns false. Processors with a higher Priority
            // value do not see a blocked signal.
            if (!processor.PreProcess(signal))
            {
                OnSignalBlocked?.Invoke(signal, processor);
                return false;
            }
        }
        
        return true;
    }

    /// <summary>
    /// Execute the post-processing pipeline.
    /// </summary>
    public void PostProcess(Signal signal)
    {
        // Set before the post processors run, so they already observe the signal as processed.
        signal.IsProcessed = true;
        var snapshot = _processorSnapshot;
        
        foreach (var processor in snapshot)
        {
            processor.PostProcess(signal);
        }

        OnAfterProcess?.Invoke(signal);
    }
    
    /// <summary>
    /// Clear all processors.
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            _processors.Clear();
            _processorSnapshot = System.Array.Empty<ISignalProcessor>();
        }
    }

    /// <summary>
    /// The caller must hold _lock. The name marks that this method does no locking itself.
    /// </summary>
    private void RefreshSnapshotUnsafe()
    {
        _processorSnapshot = _processors.Count == 0 ? System.Array.Empty<ISignalProcessor>() : _processors.ToArray();
    }
}

/// <summary>
/// Built-in filter for blocking signals based on conditions.
/// </summary>
public class SignalFilter : ISignalProcessor
{
    /// <summary>
    /// Priority 0 runs before SignalHistory at 100, so blocked signals are never recorded.
    /// </summary>
    public int Priority => 0;
    private readonly object _stateLock = new();
    private readonly System.Collections.Generic.HashSet<SignalType> _blockedTypes = new();
    private readonly System.Collections.Generic.HashSet<ulong> _blockedSources = new();
    private readonly System.Collections.Generic.HashSet<ulong> _blockedTargets = new();
    private System.Func<Signal, bool> _customFilter;

    public SignalFilter BlockType(SignalType type)
    {
        lock (_stateLock)
        {
            _blockedTypes.Add(type);
        }
        return this;
    }

    public SignalFilter UnblockType(SignalType type)
    {
        lock (_stateLock)
        {
            _blockedTypes.Remove(type);
        }
        return this;
    }

    public SignalFilter BlockSource(ulong entityId)
    {
        lock (_stateLock)
        {
            _blockedSources.Add(entityId);
        }
        return this;
    }

    public SignalFilter UnblockSource(ulong entityId)
    {
        lock (_stateLock)
        {
            _blockedSources.Remove(entityId);
        }
        return this;
    }

    public SignalFilter BlockTarget(ulong entityId)
    {
        lock (_stateLock)
        {
            _blockedTargets.Add(entityId);
        }
        return this;
    }

    public SignalFilter UnblockTarget(ulong entityId)
    {
        lock (_stateLock)
        {
            _blockedTargets.Remove(entityId);
        }
        return this;
    }

    public SignalFilter SetCustomFilter(System.Func<Signal, bool> filter)
    {
        lock (_stateLock)
        {
            _customFilter = filter;
        }
        return this;
    }

    public SignalFilter ClearAll()
    {
        lock (_stateLock)
        {
            _blockedTypes.Clear();
            _blockedSources.Clear();
            _blockedTargets.Clear();
            _customFilter = null;
        }
        return this;
    }

    /// <summary>
    /// Checks run in a fixed order: type, source, target, then the custom filter. A signal with no
    /// target skips the target check.
    /// </summary>
    public bool PreProcess(Signal signal)
    {
        System.ArgumentNullException.ThrowIfNull(signal);

        System.Func<Signal, bool> customFilter;
        lock (_stateLock)
        {
            if (_blockedTypes.Contains(signal.Type))
            {
                return false;
            }

            if (_blockedSources.Contains(signal.GetSourceId()))
            {
                return false;
            }

            var targetId = signal.GetTargetId();
            if (targetId.HasValue && _blockedTargets.Contains(targetId.Value))
            {
                return false;
            }

            // The delegate is copied under the lock and invoked outside it, so a slow or
            // re-entrant filter cannot hold up or deadlock the Block and Unblock calls.
            customFilter = _customFilter;
        }

        // The custom filter returns true to let a signal pass, so false blocks it.
        if (customFilter != null && !customFilter(signal))
        {
            return false;
        }

        return true;
    }

    public void PostProcess(Signal signal)
    {
    }
}


/// <summary>
/// Built-in processor for tracking signal history.
/// </summary>
public class SignalHistory : ISignalProcessor
{
    public int Priority => 100;

    private readonly BoundedBuffer<Signal> _history;
    private readonly object _lock = new();
    /// <summary>
    /// Negative sizes clamp to 0. A size of 0 turns off recording in PostProcess.
    /// </summary>
    private int _maxSize;

    public int MaxSize
    {
        // Read without the lock, which is the same way PostProcess reads _maxSize.
        get => _maxSize;
        set
        {
            lock (_lock)
            {
                _maxSize = System.Math.Max(0, value);
                _history.Resize(_maxSize);
            }
        }
    }

    public int Count
    {
        get
        {
            lock (_lock)
            {
                return _history.Count;
            }
        }
    }

    public SignalHistory(int maxSize = 1000)
    {
        _maxSize = System.Math.Max(0, maxSize);
        _history = new BoundedBuffer<Signal>(_maxSize);
    }

    public bool PreProcess(Signal signal)
    {
        return true;
    }

    public void PostProcess(Signal signal)
    {
        // This check runs outside the lock, so a concurrent resize to 0 may still let one signal
        // in.
        if (!signal.StoreInHistory || _maxSize == 0)
        {
            return;
        }

        lock (_lock)
        {
            _history.Add(signal);
        }
    }

    public System.Collections.Generic.IReadOnlyList<Signal> GetAll()
    {
        lock (_lock)
        {
            // Returns a snapshot array, so later adds do not show up in the caller's list.
            return _history.ToArray();
        }
    }

    public System.Collections.Generic.IEnumerable<Signal> GetByType(SignalType type)
    {
        lock (_lock)
        {
            // Filtering runs eagerly while the lock is held, so the result is a detached array
            // rather than a lazy query.
            return FilterLocked(signal => signal.Type == type);
        }
    }

    public System.Collections.Generic.IEnumerable<Signal> GetBySource(ulong sourceId)
    {
        lock (_lock)
        {
            return FilterLocked(signal => signal.GetSourceId() == sourceId);
        }
    }

    public System.Collections.Generic.IEnumerable<Signal> GetByTarget(ulong targetId)
    {
        lock (_lock)
        {
            return FilterLocked(signal =>
            {
                var signalTargetId = signal.GetTargetId();
                return signalTargetId.HasValue && signalTargetId.Value == targetId;
            });
        }
    }

    public System.Collections.Generic.IEnumerable<Signal> GetByTimeRange(System.DateTime start, System.DateTime end)
    {
        lock (_lock)
        {
            // Both bounds are inclusive.
            return FilterLocked(signal => signal.Timestamp >= start && signal.Timestamp <= end);
        }
    }

    /// <summary>
    /// Returns the newest signals oldest first. For example, with 5 stored and count 3, indices 2
    /// to 4 are returned.
    /// </summary>
    public System.Collections.Generic.IEnumerable<Signal> GetRecent(int count)
    {
        lock (_lock)
        {
            int amount = System.Math.Max(0, count);
            if (amount == 0 || _history.Count == 0)
            {
                return System.Array.Empty<Signal>();
            }

            int take = System.Math.Min(amount, _history.Count);
            var result = new Signal[take];
            int startIndex = _history.Count - take;
            for (int i = 0; i < take; i++)
            {
                result[i] = _history[startIndex + i];
            }

            return result;
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _history.Clear();
        }
    }

    private Signal[] FilterLocked(System.Func<Signal, bool> predicate)
    {
        if (_history.Count == 0)
        {
            return System.Array.Empty<Signal>();
        }

        System.Collections.Generic.List<Signal> matches = null;
        for (int i = 0; i < _history.Count; i++)
        {
            var signal = _history[i];
            if (!predicate(signal))
            {
                continue;
            }

            matches ??= new System.Collections.Generic.List<Signal>();
            matches.Add(signal);
        }

        return matches != null ? matches.ToArray() : System.Array.Empty<Signal>();
    }
}
