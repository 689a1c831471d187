/*
 * Fans one document's sentences out to several per-language TranslationScheduler lanes and merges
 * their callbacks into one stream tagged with each lane's language index. Handlers on this object
 * are read at call time, so they may be assigned after construction. Initialize, viewport changes
 * and cancellation go to every lane, and Merge folds per-language results into one row per
 * sentence.
 */
using NxReader.Core.Services.Translation;
using NxNlp.Translation;

namespace NxReader.NlpPlugins.Services.Translation;

/// <summary>
/// Fans one source-language document out to N target-language schedulers.
/// </summary>
public sealed record MultiTargetTranslationLane(int LangIndex, TranslationScheduler Scheduler);

public static class MultiTargetTranslationRow
{
    /// <summary>
    /// Merge a single target-language result into an existing row (or create a new row),
    /// so previously-translated languages are not erased when a new one arrives.
    /// </summary>
    public static string[] Merge(string[]? existingRow, int langCount, int langIndex, string translation)
    {
        // With langCount 3, a row ["a", null, "c"] is cloned and index 1 set, giving ["a","b","c"]
        // without changing the caller's array; a null row or one of another length is replaced by
        // an all-null array, losing its old values.
        var result = existingRow != null && existingRow.Length == langCount
            ? (string[])existingRow.Clone()
            : new string[langCount];
        result[langIndex] = translation;
        return result;
    }
}

public sealed class MultiTargetTranslationScheduler
{
    private readonly List<MultiTargetTranslationLane> _lanes;

    public MultiTargetTranslationScheduler(
        IEnumerable<MultiTargetTranslationLane> lanes)
    {
        // The lanes are copied into a list once, so later changes to the source sequence do not
        // add or remove lanes.
        _lanes = lanes.ToList();

        foreach (var lane in _lanes)
        {
            // Each lambda captures its own lane, so every result is tagged with that lane's
            // LangIndex.
            lane.Scheduler.OnSentenceReady = (sentence, translation) =>
                OnSentenceReady is not null
                    ? OnSentenceReady(sentence, lane.LangIndex, translation)
                    : Task.CompletedTask;

            lane.Scheduler.OnError = ex =>
                OnError?.Invoke(lane.LangIndex, ex);
        }
    }

    public Func<SentenceInfo, int, string, Task>? OnSentenceReady { get; set; }
    public Action<int, Exception>? OnError { get; set; }

    public int LaneCount => _lanes.Count;

    public void Initialize(List<SentenceInfo> allSentences)
    {
        foreach (var lane in _lanes)
            lane.Scheduler.Initialize(allSentences);
    }

    public Task OnViewportChangedAsync(ViewportRange viewport, int totalParagraphs)
    {
        // All lanes start before any is awaited; the returned task completes when every lane
        // finishes and faults if any lane faults.
        return Task.WhenAll(
            _lanes.Select(lane => lane.Scheduler.OnViewportChangedAsync(viewport, totalParagraphs)));
    }

    public void CancelAll()
    {
        foreach (var lane in _lanes)
            lane.Scheduler.CancelAll();
    }
}
