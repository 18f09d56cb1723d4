using System;
using System.Collections.Concurrent;

namespace TalvoVia;

/// <summary>
/// A thread-safe queue of actions, drained in FIFO order on the thread that calls <see cref="Drain"/>.
/// </summary>
public sealed class MainThreadDispatcher
{
    // ConcurrentQueue rather than a lock-guarded Queue: Post is called from receive
    // threads, Drain from the main thread, and contention is brief either way.
    readonly ConcurrentQueue<Action> queue = new();

    /// <summary>Enqueues <paramref name="work"/> to run on the thread that calls <see cref="Drain"/>.</summary>
    public void Post(Action work)
    {
        // A null action is dropped silently.
        if (work != null)
            queue.Enqueue(work);
    }

    /// <summary>Number of actions currently waiting. Best-effort, may be stale immediately.</summary>
    public int PendingCount => queue.Count;

    /// <summary>
    /// Runs pending actions on the calling thread and returns how many ran, counting those that
    /// threw.
    /// </summary>
    public int Drain()
    {
        // Bound the work to what was queued at the start of the pass, so actions posted
        // while draining wait for the next pass and this loop always returns.
        int budget = queue.Count;
        int ran = 0;

        while (ran < budget && queue.TryDequeue(out var work))
        {
            // Counted before running, so an action that throws still uses up budget.
            ran++;
            // A failing action is logged and the pass continues with the next one.
            try { work(); } catch (Exception ex) { Log.Error(ex, "A queued network action threw while being dispatched on the main thread."); }
        }

        return ran;
    }
}
