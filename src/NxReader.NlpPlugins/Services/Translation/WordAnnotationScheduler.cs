/*
 * Schedules word annotation for a document's paragraphs in priority lanes around the current
 * viewport. Initialize keeps the non-blank paragraphs sorted by index and resets progress. Each
 * viewport change groups them into visible, nearby and rest lanes, batches the unfinished ones,
 * cancels the previous run and starts a new background run. That run annotates lanes in order
 * through the executor, forwards partial results to OnBatchReady, and records finished paragraphs
 * under the semaphore. A generation counter lets a superseded run stop recording, and the caller's
 * await ends once the first lane is done.
 */
using System.Collections.Concurrent;
using NxReader.Core.Services.Translation;

namespace NxReader.NlpPlugins.Services.Translation;

public sealed class WordAnnotationScheduler
{
    /// <summary>
    /// Guards the completed-paragraph set and the start of each run. SemaphoreSlim is not
    /// reentrant, and OnBatchReady is invoked outside it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly HashSet<int> _completedParagraphs = new();
    private readonly IWordAnnotationExecutor _executor;
    private readonly WordAnnotationSchedulerOptions _options;
    private CancellationTokenSource? _currentCts;
    /// <summary>
    /// Bumped by every new run and by CancelAll; a run compares its captured value to know whether
    /// it is still current.
    /// </summary>
    private int _generation;
    private List<ParagraphData> _allParagraphs = [];

    public WordAnnotationScheduler(IWordAnnotationExecutor executor)
        : this(executor, WordAnnotationSchedulerOptions.CreateDefault())
    {
    }

    public WordAnnotationScheduler(
        IWordAnnotationExecutor executor,
        WordAnnotationSchedulerOptions options)
    {
        _executor = executor;
        _options = options;
    }

    public Func<Dictionary<string, Core.Models.AnnotationWordResult>, int, int, Task>? OnBatchReady { get; set; }
    public Action<Exception>? OnError { get; set; }

    public void Initialize(List<ParagraphData> allParagraphs)
    {
        _allParagraphs = allParagraphs
            .Where(paragraph => !string.IsNullOrWhiteSpace(paragraph.Text))
            .OrderBy(paragraph => paragraph.Index)
            .ToList();
        // Cancelling first bumps the generation, so an old run that reaches the lock after the
        // clear sees it is stale and re-adds nothing.
        CancelAll();
        // A synchronous wait, unlike the async paths, so Initialize blocks while a run holds the
        // lock for its bookkeeping.
        _lock.Wait();
        try
        {
            _completedParagraphs.Clear();
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task OnViewportChangedAsync(
        ViewportRange viewport,
        int totalParagraphs)
    {
        await _lock.WaitAsync();
        Task foregroundTask;
        try
        {
            var grouped = ViewportPriorityGrouper.Group(
                _allParagraphs,
                paragraph => paragraph.Index,
                viewport,
                totalParagraphs);

            var tasks = BuildTasks(grouped);
            // With nothing left to annotate, any previous run is left untouched and the call
            // returns at once.
            if (tasks.Count == 0)
            {
                return;
            }

            // The new generation is taken before the old token is cancelled, so a stale run that
            // reaches the lock afterwards skips recording.
            var generation = Interlocked.Increment(ref _generation);
            _currentCts?.Cancel();
            _currentCts?.Dispose();
            _currentCts = new CancellationTokenSource();

            // The smallest priority value present picks the lane whose completion releases the
            // caller. If no lane in the run loop matches it, the caller is released after all
            // lanes.
            var firstPriority = tasks.Min(task => task.Priority);
            // Continuations run asynchronously so the awaiting caller does not resume inline on
            // the background run.
            var foregroundReady = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            foregroundTask = foregroundReady.Task;
            // Started without awaiting; its outcome reaches the caller only through
            // foregroundReady and OnError.
            _ = RunGenerationAsync(
                tasks,
                generation,
                firstPriority,
                foregroundReady,
                _currentCts.Token);
        }
        finally
        {
            _lock.Release();
        }

        // Awaited outside the lock. If this run is cancelled before its first lane completes, the
        // await throws a cancellation exception. An executor failure before that point is rethrown
        // here.
        await foregroundTask;
    }

    public void CancelAll()
    {
        Interlocked.Increment(ref _generation);
        _currentCts?.Cancel();
        _currentCts?.Dispose();
        _currentCts = null;
    }

    private List<WordAnnotationTask> BuildTasks(
        Dictionary<int, List<ParagraphData>> grouped)
    {
        var result = new List<WordAnnotationTask>();

        foreach (var priority in new[] { ViewportPriorityGrouper.VisiblePriority, ViewportPriorityGrouper.NearbyPriority, ViewportPriorityGrouper.RestPriority })
        {
            // Paragraphs finished in earlier generations are dropped, so scrolling back schedules
            // only unfinished ones. The grouper must return an entry for each of the three
            // priorities, or the indexer throws.
            var paragraphs = grouped[priority]
                .Where(paragraph => !_completedParagraphs.Contains(paragraph.Index))
                .ToList();
            if (paragraphs.Count == 0)
            {
                continue;
            }

            var lane = _options.GetLane(priority);
            foreach (var batch in CreateBatches(paragraphs, lane.ChunkParagraphCount))
            {
                result.Add(new WordAnnotationTask(priority, batch));
            }
        }

        return result;
    }

    private static IEnumerable<List<ParagraphData>> CreateBatches(
        IReadOnlyList<ParagraphData> paragraphs,
        int chunkParagraphCount)
    {
        // A non-positive chunk size, or a lane no larger than the chunk, yields one batch; for
        // example 7 paragraphs with chunk 3 yield batches of 3, 3 and 1.
        if (chunkParagraphCount <= 0 || paragraphs.Count <= chunkParagraphCount)
        {
            yield return paragraphs.ToList();
            yield break;
        }

        for (var index = 0; index < paragraphs.Count; index += chunkParagraphCount)
        {
            var count = Math.Min(chunkParagraphCount, paragraphs.Count - index);
            var batch = new List<ParagraphData>(count);
            for (var offset = 0; offset < count; offset++)
            {
                batch.Add(paragraphs[index + offset]);
            }

            yield return batch;
        }
    }

    private async Task RunGenerationAsync(
        IReadOnlyList<WordAnnotationTask> tasks,
        int generation,
        int firstPriority,
        TaskCompletionSource foregroundReady,
        CancellationToken ct)
    {
        var foregroundCompleted = false;

        try
        {
            foreach (var priority in new[] { ViewportPriorityGrouper.VisiblePriority, ViewportPriorityGrouper.NearbyPriority, ViewportPriorityGrouper.RestPriority })
            {
                var laneTasks = tasks
                    .Where(task => task.Priority == priority)
                    .ToList();
                if (laneTasks.Count == 0)
                {
                    continue;
                }

                foreach (var task in laneTasks)
                {
                    ct.ThrowIfCancellationRequested();
                    // Each executor callback is forwarded unchanged to OnBatchReady, read at call
                    // time so a handler assigned mid-run is used.
                    await _executor.AnnotateAsync(
                        task.Paragraphs,
                        async (batchResults, completedCount, totalCount) =>
                        {
                            if (OnBatchReady is not null)
                            {
                                await OnBatchReady(
                                    batchResults,
                                    completedCount,
                                    totalCount);
                            }
                        },
                        ct);

                    // Paragraphs are marked done only after their whole batch returns, so a batch
                    // cut off by cancellation is rebuilt in the next generation.
                    await _lock.WaitAsync(ct);
                    try
                    {
                        // A newer generation has started or CancelAll ran, and the set may already
                        // belong to a fresh Initialize, so this lane records nothing more.
                        if (generation != _generation)
                        {
                            break;
                        }

                        foreach (var paragraph in task.Paragraphs)
                        {
                            _completedParagraphs.Add(paragraph.Index);
                        }
                    }
                    finally
                    {
                        _lock.Release();
                    }
                }

                // Released once the whole lane has been iterated, not after each batch.
                if (!foregroundCompleted && priority == firstPriority)
                {
                    foregroundCompleted = true;
                    foregroundReady.TrySetResult();
                }
            }

            if (!foregroundCompleted)
            {
                foregroundReady.TrySetResult();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including a cancelled lock wait, reaches the awaiting caller as a
            // cancelled task.
            foregroundReady.TrySetCanceled(ct);
        }
        catch (Exception ex)
        {
            // If the foreground was already released this does nothing, and the error reaches only
            // OnError.
            foregroundReady.TrySetException(ex);
            OnError?.Invoke(ex);
        }
    }

    private sealed record WordAnnotationTask(
        int Priority,
        IReadOnlyList<ParagraphData> Paragraphs);
}
