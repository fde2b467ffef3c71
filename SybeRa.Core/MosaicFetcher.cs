using System.Runtime.ExceptionServices;

namespace SybeRa.Core;

/// <summary>
/// Fetches the tiles a mosaic still needs, a few at a time.
///
/// The looping lives here, not in the host, so every host gets the same
/// "stop after the tiles already in flight" behaviour.
/// </summary>
public static class MosaicFetcher
{
    /// <summary>How many tile requests run at once by default.</summary>
    public const int Parallelism = 2;

    /// <summary>
    /// Fetches missing tiles into a session, storing each result via <see cref="MosaicSession.Store(int, FetchedImage)"/>.
    /// </summary>
    public static Task FetchMissingAsync(
        MosaicSession session,
        Func<TileOffset, Task<FetchedImage>> fetchTile,
        Action<int, int>? onProgress = null,
        Func<bool>? shouldStop = null,
        int parallelism = Parallelism) =>
            FetchSlotsAsync(
                session,
                index => fetchTile(session.Offsets[index]),
                onProgress,
                shouldStop,
                parallelism);

    /// <summary>
    /// Fetches the session's remaining tiles, <paramref name="parallelism"/> at a time, blocking.
    /// </summary>
    /// <remarks>
    /// A wave would wait on its slowest tile, so instead each settled slot is refilled at once.
    /// <list type="bullet">
    /// <item>the first failure stops new requests but lets the ones in flight land</item>
    /// <item>that failure is rethrown once nothing is running any more</item>
    /// </list>
    /// </remarks>
    public static void FetchMissing(
        MosaicSession session,
        Func<TileOffset, Task<FetchedImage>> fetchTile,
        Action<int, int>? onProgress = null,
        Func<bool>? shouldStop = null,
        int parallelism = Parallelism)
    {
        // The session is reached through its slot indices, and each index is mapped to that slot's
        // offset before the caller's fetch sees it.
        var pump = new Pump(session, index => fetchTile(session.Offsets[index]), onProgress, shouldStop, parallelism);
        while (pump.StartMore())
        {
            // Any one of the in-flight tiles, not the longest, so a settled slot is refilled
            // on the next pass rather than after everything else has caught up.
            Task[] inFlight = pump.InFlight;
            pump.Complete(inFlight[Task.WaitAny(inFlight)]);
        }
        // Reached only once StartMore reports nothing in flight, so a failure surfaces after every
        // request already started has been stored or recorded.
        pump.ThrowIfFailed();
    }

    /// <summary>
    /// The generic version: fetches the missing slots and stores each result through
    /// <see cref="ITileSlots.Store(int, FetchedImage)"/>.
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    /// <item>the first failure, or a stop request, ends new requests but lets the ones in flight land</item>
    /// <item>that failure is rethrown once nothing is running any more</item>
    /// </list>
    /// </remarks>
    public static async Task FetchSlotsAsync(
        ITileSlots slots,
        Func<int, Task<FetchedImage>> fetchSlot,
        Action<int, int>? onProgress = null,
        Func<bool>? shouldStop = null,
        int parallelism = Parallelism)
    {
        var pump = new Pump(slots, fetchSlot, onProgress, shouldStop, parallelism);
        // WhenAny hands back whichever request ended first. Complete also settles any others that
        // ended meanwhile, so no slot sits idle while a settled task waits its turn.
        while (pump.StartMore())
            pump.Complete(await Task.WhenAny(pump.InFlight));

        pump.ThrowIfFailed();
    }

    /// <summary>
    /// Shared by the blocking and async loops, so both start, settle and fail in exactly the same
    /// order.
    /// </summary>
    private sealed class Pump
    {
        private readonly ITileSlots _slots;
        private readonly Func<int, Task<FetchedImage>> _fetchTile;
        private readonly Action<int, int>? _onProgress;
        private readonly Func<bool>? _shouldStop;
        private readonly int _parallelism;
        private readonly Queue<int> _waiting;
        private readonly List<(Task<FetchedImage> Task, int Index)> _inFlight = [];
        private Exception? _failure;

        public Pump(ITileSlots slots, Func<int, Task<FetchedImage>> fetchTile,
            Action<int, int>? onProgress, Func<bool>? shouldStop, int parallelism)
        {
            // A limit of zero would start nothing, and the run would end as if every tile had been
            // fetched.
            if (parallelism < 1) throw new ArgumentOutOfRangeException(nameof(parallelism));
            _slots = slots;
            _fetchTile = fetchTile;
            _onProgress = onProgress;
            _shouldStop = shouldStop;
            _parallelism = parallelism;
            // The missing list is read once, here; slots filled by anything else later are not
            // checked again.
            _waiting = new Queue<int>(slots.Missing());
        }

        public Task[] InFlight => _inFlight.Select(entry => entry.Task).ToArray();

        /// <summary>Starts requests up to the limit. False once nothing is running.</summary>
        public bool StartMore()
        {
            // Once a failure or stop is recorded, no new requests start, but the caller's loop
            // keeps draining the ones in flight.
            while (_failure is null && _waiting.Count > 0 && _inFlight.Count < _parallelism)
            {
                // Polled only before each new request. A stop is recorded as
                // OperationCanceledException, unless an earlier failure is already held.
                if (_shouldStop?.Invoke() == true)
                {
                    _failure = new OperationCanceledException();
                    break;
                }

                // Dequeued before the call, so an index whose fetch throws at once is recorded as
                // the failure and never queued again.
                int index = _waiting.Dequeue();
                try
                {
                    // The fetch is never awaited here: the caller waits on [InFlight], so
                    // several requests run at once.
                    _inFlight.Add((_fetchTile(index), index));
                }
                catch (Exception ex)
                {
                    _failure = ex;
                }
            }

            // False also when tiles are still waiting after a failure, which is what ends the
            // caller's loop.
            return _inFlight.Count > 0;
        }

        /// <summary>Stores one finished request and anything else that settled with it.</summary>
        public void Complete(Task finished)
        {
            // The task must come from InFlight; an unknown task gives index -1, and Settle would
            // then throw.
            Settle(_inFlight.FindIndex(entry => ReferenceEquals(entry.Task, finished)));

            int done;
            // Sweeps every other finished request so several that ended together are stored in one
            // pass.
            while ((done = _inFlight.FindIndex(entry => entry.Task.IsCompleted)) >= 0)
                Settle(done);
        }

        private void Settle(int at)
        {
            var (task, index) = _inFlight[at];
            _inFlight.RemoveAt(at);

            try
            {
                // GetResult rethrows the task's own exception rather than an AggregateException. A
                // throwing Store counts as a failure too.
                _slots.Store(index, task.GetAwaiter().GetResult());
            }
            catch (Exception ex)
            {
                // Only the first failure is kept; later ones are dropped. A failed slot reports no
                // progress.
                _failure ??= ex;
                return;
            }

            // The caller's progress delegate is not ours to trust: whatever it throws
            // ends the run like any other failure, once the requests in flight have landed.
            try
            {
                _onProgress?.Invoke(_slots.Fetched, _slots.Total);
            }
            catch (Exception ex)
            {
                _failure ??= ex;
            }
        }

        public void ThrowIfFailed()
        {
            // Capture keeps the original stack trace when the failure is rethrown on the caller's
            // thread.
            if (_failure is not null) ExceptionDispatchInfo.Capture(_failure).Throw();
        }
    }
}
