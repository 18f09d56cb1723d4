using System;
using System.IO;

namespace TalvoVia;

/// <summary>
/// Settles a burst of change notifications into one change once a quiet
/// window has passed since the last notification.
/// </summary>
internal struct SceneWatchDebounce
{
    private readonly double windowSeconds;
    private double? settleAtSeconds;

    public SceneWatchDebounce(double windowSeconds)
    {
        settleAtSeconds = null;
        this.windowSeconds = windowSeconds;
    }

    public void MarkChanged(double nowSeconds)
    {
        // Each notification pushes the deadline back. A steady stream of writes settles only after
        // a full window passes with none.
        settleAtSeconds = nowSeconds + windowSeconds;
    }

    /// <summary>True once, when a pending change has settled.</summary>
    public bool TryConsume(double nowSeconds)
    {
        if (settleAtSeconds is not double settleAt || nowSeconds < settleAt)
        {
            return false;
        }

        // Clearing the deadline makes a settled change report true exactly once.
        settleAtSeconds = null;
        return true;
    }
}

/// <summary>
/// Watches the scene data folder for JSON changes so scenes can be reloaded
/// live. Watching is best effort: when it is unavailable, no change is ever
/// reported.
/// </summary>
internal sealed class SceneDataWatcher : IDisposable
{
    private const double DebounceSeconds = 0.4;

    private readonly FileSystemWatcher? watcher;
    private bool changed;
    private bool warned;
    private readonly object gate = new();
    /// <summary>
    /// This field is not readonly: on a readonly field, MarkChanged and TryConsume would mutate a
    /// defensive copy of the struct and lose their state.
    /// </summary>
    private SceneWatchDebounce debounce = new(DebounceSeconds);

    public SceneDataWatcher()
    {
        var dataDirectory = Path.Combine(AppContext.BaseDirectory, Assets.Root, Assets.DataFolderName);
        try
        {
            if (!Directory.Exists(dataDirectory))
            {
                // A missing folder leaves the watcher null, so TryConsumeChange always returns
                // false. A folder created later is not picked up.
                return;
            }

            watcher = new FileSystemWatcher(dataDirectory, "*.json")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                IncludeSubdirectories = false
            };
            watcher.Changed += OnChanged;
            watcher.Created += OnChanged;
            watcher.Renamed += OnChanged;
            watcher.Deleted += OnChanged;
            watcher.Error += (_, _) => WarnOnce("The scene-data watcher hit an error and live reload paused.");
            watcher.EnableRaisingEvents = true;
            Log.Info($"Watching scene data for live reload: {dataDirectory}");
        }
        catch (Exception error)
        {
            // Disposes a watcher created before the failure, for example when enabling events
            // throws.
            watcher?.Dispose();
            watcher = null;
            WarnOnce("Scene-data watching unavailable: " + error.Message);
        }
    }

    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        // FileSystemWatcher raises events on thread-pool threads, so state read by
        // TryConsumeChange is guarded by gate.
        lock (gate)
        {
            changed = true;
            debounce.MarkChanged(NowSeconds());
        }
    }

    /// <summary>True once per settled burst of changes.</summary>
    public bool TryConsumeChange()
    {
        if (watcher is null)
        {
            return false;
        }

        lock (gate)
        {
            if (!changed || !debounce.TryConsume(NowSeconds()))
            {
                return false;
            }

            changed = false;
            return true;
        }
    }

    /// <summary>
    /// TickCount64 is monotonic uptime in milliseconds, so wall-clock adjustments cannot shift a
    /// pending deadline.
    /// </summary>
    private static double NowSeconds() => Environment.TickCount64 / 1000d;

    private void WarnOnce(string message)
    {
        if (warned)
        {
            return;
        }

        warned = true;
        Log.Warn(message);
    }

    public void Dispose()
    {
        watcher?.Dispose();
    }
}
