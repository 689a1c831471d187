/*
 * Splits the session's uncached sentences into visible and nearby batches and runs them through an
 * executor under per-lane concurrency limits, with a lower priority number always served first.
 * Each viewport change that alters the outstanding sentence set bumps a generation counter,
 * cancels every queued and running batch, and re-enqueues fresh batches tagged with the new
 * generation. A single semaphore guards all shared sets, the queue and the running list; members
 * ending in NoLock assume the caller already holds it. Finished batches re-pump the queue only if
 * they succeeded in the current, unblocked generation.
 */
using NxNlp.Translation;
using NxReader.Core.Services.Translation;

namespace NxReader.NlpPlugins.Services.Translation;

/// <summary>
/// Schedules follow-up sentence translation around scroll position. The latest viewport
/// request cancels any still-outstanding earlier request and replaces its queued work.
/// </summary>
public sealed class TranslationScheduler
{
    private readonly ITranslationExecutor _executor;
    private readonly TranslationSchedulerOptions _options;
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Incremented on every restart and on CancelAll, so tasks carrying an older value are treated
    /// as stale when they finish.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Set to a task's generation when that task throws; while it equals the current generation no
    /// new batches start, until a later restart moves the generation past it.
    /// </summary>
    private int _blockedGeneration = -1;

    private List<SentenceInfo> _allSentences = [];
    /// <summary>
    /// Ids known to be translated, either from MarkCached or from executor callbacks; only
    /// Initialize clears it, CancelAll does not.
    /// </summary>
    private readonly HashSet<string> _cachedIds = [];
    private readonly HashSet<string> _submittedIds = [];
    private readonly HashSet<string> _completedIds = [];

    private readonly List<TranslationTask> _runningTasks = [];
    private readonly Queue<TranslationTask> _queue = [];

    /// <summary>Fires when a sentence translation completes.</summary>
    public Func<SentenceInfo, string, Task>? OnSentenceReady { get; set; }

    /// <summary>Fires when translation fails.</summary>
    public Action<Exception>? OnError { get; set; }

    /// <summary>Total sentences that started translation in this scheduler session.</summary>
    public int TotalSubmitted { get; private set; }

    /// <summary>Total sentence completions received in this scheduler session.</summary>
    public int TotalCompleted { get; private set; }

    /// <summary>Tasks waiting in the local execution queue.</summary>
    public int QueuedCount => _queue.Count;

    /// <summary>Tasks currently being executed.</summary>
    public int RunningCount => _runningTasks.Count;

    /// <summary>
    /// Creates a scheduler.
    /// </summary>
    public TranslationScheduler(ITranslationExecutor executor, int maxConcurrency = 3)
        : this(executor, TranslationSchedulerOptions.CreateDefault(maxConcurrency))
    {
    }

    /// <summary>
    /// Creates a scheduler with lane-specific queueing and concurrency settings.
    /// </summary>
    public TranslationScheduler(ITranslationExecutor executor, TranslationSchedulerOptions options)
    {
        _executor = executor;
        _options = options;
    }

    /// <summary>Seeds the scheduler with all sentences in the current session.</summary>
    public void Initialize(List<SentenceInfo> allSentences)
    {
        // CancelAll takes and releases the lock itself, so it must run before this method acquires
        // the semaphore, which is not reentrant.
        CancelAll();
        _lock.Wait();
        try
        {
            _allSentences = allSentences;
            _cachedIds.Clear();
            _submittedIds.Clear();
            _completedIds.Clear();
            TotalSubmitted = 0;
            TotalCompleted = 0;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>Marks a sentence as already resolved by an external cache.</summary>
    public void MarkCached(string sentenceId)
    {
        _cachedIds.Add(sentenceId);
    }

    /// <summary>
    /// Re-prioritizes uncached sentences around the visible region and restarts scheduling
    /// with the latest viewport when the requested work changes.
    /// </summary>
    public async Task OnViewportChangedAsync(ViewportRange viewport, int totalParagraphs)
    {
        // Uses WaitAsync so a viewport change queued behind a running completion callback does not
        // block the calling thread.
        await _lock.WaitAsync();
        try
        {
            var groups = ViewportPriorityGrouper.Group(_allSentences, viewport, totalParagraphs);
            var visible = FilterUncached(groups[ViewportPriorityGrouper.VisiblePriority]);
            var nearby = FilterUncached(groups[ViewportPriorityGrouper.NearbyPriority]);

            // If the uncached ids of both lanes equal exactly what is already queued or running in
            // those lanes, the current work already covers this viewport and nothing is restarted.
            if (MatchesOutstandingWorkNoLock(visible, ViewportPriorityGrouper.VisiblePriority) && MatchesOutstandingWorkNoLock(nearby, ViewportPriorityGrouper.NearbyPriority))
                return;

            // Any difference, even one added sentence, cancels all work in both lanes and rebuilds
            // it, because outstanding batches are not patched in place.
            var generation = Interlocked.Increment(ref _generation);
            CancelQueuedTasksNoLock(_ => true);
            CancelRunningTasksNoLock(_ => true);

            // Visible batches are enqueued ahead of nearby ones, though the pump picks by lowest
            // priority number rather than by queue order.
            EnqueueLaneTasksNoLock(visible, ViewportPriorityGrouper.VisiblePriority, generation);
            EnqueueLaneTasksNoLock(nearby, ViewportPriorityGrouper.NearbyPriority, generation);
            PumpSchedulerNoLock();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>Cancels all running and queued work.</summary>
    public void CancelAll()
    {
        _lock.Wait();
        try
        {
            Interlocked.Increment(ref _generation);
            CancelQueuedTasksNoLock(_ => true);
            CancelRunningTasksNoLock(_ => true);
            TotalSubmitted = 0;
            TotalCompleted = 0;
            _submittedIds.Clear();
            _completedIds.Clear();
        }
        finally
        {
            _lock.Release();
        }
    }

    private List<SentenceInfo> FilterUncached(List<SentenceInfo> sentences)
    {
        return sentences.Where(s => !_cachedIds.Contains(s.Id)).ToList();
    }

    /// <summary>
    /// Cached ids are removed from the outstanding side too, so a sentence that finished inside a
    /// still-running batch does not count as a mismatch.
    /// </summary>
    private bool MatchesOutstandingWorkNoLock(IReadOnlyCollection<SentenceInfo> requiredSentences, int priority)
    {
        var requiredIds = requiredSentences.Select(sentence => sentence.Id).ToHashSet();
        var outstandingIds = _runningTasks
            .Where(task => task.Priority == priority)
            .Concat(_queue.Where(task => task.Priority == priority))
            .SelectMany(task => task.Sentences)
            .Where(sentence => !_cachedIds.Contains(sentence.Id))
            .Select(sentence => sentence.Id)
            .ToHashSet();

        return requiredIds.SetEquals(outstandingIds);
    }

    private void EnqueueLaneTasksNoLock(List<SentenceInfo> sentences, int priority, int generation)
    {
        var lane = _options.GetLane(priority);
        // A lane that is missing or has no run slots gets no batches, so the matching check sees
        // an empty outstanding set for it, just as an empty request does.
        if (lane is null || lane.MaxRunningTasks <= 0 || sentences.Count == 0)
            return;

        foreach (var chunk in CreateBatches(sentences, lane.ChunkSentenceCount))
        {
            _queue.Enqueue(new TranslationTask
            {
                Sentences = chunk,
                Priority = priority,
                Generation = generation,
            });
        }
    }

    private static List<List<SentenceInfo>> CreateBatches(
        IReadOnlyList<SentenceInfo> sentences,
        int chunkSentenceCount)
    {
        // A non-positive chunk size, or a list that fits in one chunk, gives a single batch
        // holding every sentence.
        if (chunkSentenceCount <= 0 || sentences.Count <= chunkSentenceCount)
            return [sentences.ToList()];

        var result = new List<List<SentenceInfo>>();
        for (var i = 0; i < sentences.Count; i += chunkSentenceCount)
        {
            // With 7 sentences and a chunk size of 3, i takes the values 0, 3 and 6, giving chunks
            // of 3, 3 and 1.
            var chunkSize = Math.Min(chunkSentenceCount, sentences.Count - i);
            var chunk = new List<SentenceInfo>(chunkSize);
            for (var offset = 0; offset < chunkSize; offset++)
                chunk.Add(sentences[i + offset]);
            result.Add(chunk);
        }

        return result;
    }

    private void PumpSchedulerNoLock()
    {
        // After an error in the current generation, scheduling stays paused until the next
        // restart.
        if (_blockedGeneration == Volatile.Read(ref _generation))
            return;

        while (true)
        {
            var activePriority = GetActivePriorityNoLock();
            if (activePriority is null)
                return;

            // Running batches whose priority number is higher than the active one are cancelled so
            // the more urgent lane gets the executor.
            CancelRunningTasksNoLock(task => task.Priority > activePriority.Value);

            var lane = _options.GetLane(activePriority.Value);
            if (lane is null || lane.MaxRunningTasks <= 0)
            {
                // Queued batches for a disabled lane can never start, so they are cancelled and
                // the loop looks again for the next priority.
                CancelQueuedTasksNoLock(task => task.Priority == activePriority.Value);
                continue;
            }

            var runningInLane = _runningTasks.Count(task => task.Priority == activePriority.Value);
            var started = false;
            while (runningInLane < lane.MaxRunningTasks &&
                   TryDequeueNextTaskNoLock(activePriority.Value, out var task))
            {
                StartTaskNoLock(task!);
                runningInLane++;
                started = true;
            }

            // Stops when the active lane is full or has nothing queued; this includes a running
            // higher lane holding back queued lower-lane batches until a completion pumps again.
            if (!started)
                break;
        }
    }

    private int? GetActivePriorityNoLock()
    {
        // int.MaxValue marks empty, so a null result means nothing is running or queued.
        var runningPriority = _runningTasks.Count > 0
            ? _runningTasks.Min(task => task.Priority)
            : int.MaxValue;
        var queuedPriority = PeekNextQueuedPriorityNoLock();

        var nextPriority = Math.Min(runningPriority, queuedPriority ?? int.MaxValue);
        return nextPriority == int.MaxValue ? null : nextPriority;
    }

    private int? PeekNextQueuedPriorityNoLock()
    {
        return _queue.Count > 0 ? _queue.Min(task => task.Priority) : null;
    }

    private bool TryDequeueNextTaskNoLock(int priority, out TranslationTask? task)
    {
        task = null;
        if (_queue.Count == 0)
            return false;

        // Rotates the whole queue once, taking only the first matching batch and putting the rest
        // back in their original order.
        var skipped = new Queue<TranslationTask>();
        var found = false;
        while (_queue.TryDequeue(out var candidate))
        {
            if (!found && candidate.Priority == priority)
            {
                task = candidate;
                found = true;
                continue;
            }

            skipped.Enqueue(candidate);
        }

        while (skipped.TryDequeue(out var candidate))
            _queue.Enqueue(candidate);

        return found;
    }

    private void CancelQueuedTasksNoLock(Func<TranslationTask, bool> predicate)
    {
        if (_queue.Count == 0)
            return;

        // Rebuilds the queue from non-matching tasks so survivors keep their relative order.
        var survivors = new Queue<TranslationTask>();
        while (_queue.TryDequeue(out var task))
        {
            if (predicate(task))
            {
                task.Status = TranslationTaskStatus.Cancelled;
                task.Cts.Cancel();
            }
            else
            {
                survivors.Enqueue(task);
            }
        }

        while (survivors.TryDequeue(out var task))
            _queue.Enqueue(task);
    }

    private void CancelRunningTasksNoLock(Func<TranslationTask, bool> predicate)
    {
        if (_runningTasks.Count == 0)
            return;

        var cancelled = _runningTasks.Where(predicate).ToList();
        if (cancelled.Count == 0)
            return;

        // Removed from the running list before tokens are cancelled; the task's own finally block
        // later calls Remove again, which then finds nothing.
        _runningTasks.RemoveAll(task => cancelled.Contains(task));

        foreach (var task in cancelled)
        {
            task.Status = TranslationTaskStatus.Cancelled;
            task.Cts.Cancel();
        }
    }

    private void StartTaskNoLock(TranslationTask task)
    {
        task.Status = TranslationTaskStatus.Running;
        task.StartedAt = DateTime.UtcNow;

        foreach (var sentence in task.Sentences)
        {
            // TotalSubmitted counts distinct sentence ids, so a sentence resubmitted after a
            // restart is not counted twice.
            if (_submittedIds.Add(sentence.Id))
                TotalSubmitted++;
        }

        // The callback and finally block inside RunTaskAsync take the lock with WaitAsync, so when
        // they reach it while this caller still holds the lock they wait asynchronously instead of
        // re-entering it.
        task.ExecutionTask = RunTaskAsync(task);
        _runningTasks.Add(task);
    }

    private async Task RunTaskAsync(TranslationTask task)
    {
        var succeeded = false;
        try
        {
            await _executor.TranslateAsync(
                task.Sentences,
                async (sentence, translation) =>
                {
                    bool firstCompletion;
                    // Marks the sentence cached and completed under the lock so a concurrent
                    // viewport change sees it as done.
                    await _lock.WaitAsync();
                    try
                    {
                        _cachedIds.Add(sentence.Id);
                        firstCompletion = _completedIds.Add(sentence.Id);
                        if (firstCompletion)
                            TotalCompleted++;
                    }
                    finally
                    {
                        _lock.Release();
                    }

                    // Raised outside the lock and only on a sentence's first completion, so a slow
                    // handler does not hold up scheduling and duplicates from restarted batches
                    // are suppressed.
                    if (firstCompletion && OnSentenceReady is not null)
                        await OnSentenceReady(sentence, translation);
                },
                task.Cts.Token);

            task.Status = TranslationTaskStatus.Completed;
            succeeded = true;
        }
        catch (OperationCanceledException)
        {
            task.Status = TranslationTaskStatus.Cancelled;
        }
        catch (Exception ex)
        {
            task.Status = TranslationTaskStatus.Error;
            await _lock.WaitAsync();
            try
            {
                // Pauses scheduling for this task's generation; OnError is then invoked after the
                // lock is released.
                _blockedGeneration = task.Generation;
            }
            finally
            {
                _lock.Release();
            }
            OnError?.Invoke(ex);
        }
        finally
        {
            await _lock.WaitAsync();
            try
            {
                _runningTasks.Remove(task);
                // Only a successful task from the current, unblocked generation pulls more work;
                // for example a task tagged generation 4 finishing after a restart to 5 leaves
                // scheduling to the generation 5 tasks.
                if (task.Generation == Volatile.Read(ref _generation) && succeeded && _blockedGeneration != task.Generation)
                    PumpSchedulerNoLock();
            }
            finally
            {
                _lock.Release();
            }
        }
    }
}

public sealed class TranslationTask
{
    /// <summary>
    /// Short label made of the first eight hex digits of a new GUID.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString("N")[..8];
    public List<SentenceInfo> Sentences { get; init; } = [];
    public int Priority { get; init; }
    public int Generation { get; init; }
    public DateTime StartedAt { get; set; }
    public TranslationTaskStatus Status { get; set; }
    public Task? ExecutionTask { get; set; }
    /// <summary>
    /// Each task owns its own token source, so cancelling one batch does not affect others.
    /// </summary>
    public CancellationTokenSource Cts { get; } = new();
}
