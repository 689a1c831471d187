namespace NxReader.NlpPlugins.Services.Translation;

/// <summary>
/// Lane settings of the sentence translation scheduler. DrainBatchSize is how many queued tasks
/// the lane runs at once; 0 switches the lane off.
/// </summary>
public sealed record TranslationSchedulerLaneOptions(int DrainBatchSize, int ApiSubmitDebounceMs)
{
    public int MaxRunningTasks => DrainBatchSize;

    /// <summary>Sentences per task; 0 puts the whole lane in one task.</summary>
    public int ChunkSentenceCount { get; init; }
}

/// <summary>
/// Lane configuration of the sentence translation scheduler.
/// </summary>
public sealed class TranslationSchedulerOptions
{
    public required IReadOnlyDictionary<int, TranslationSchedulerLaneOptions> Lanes { get; init; }

    public static TranslationSchedulerOptions CreateDefault(int maxConcurrency)
    {
        return new TranslationSchedulerOptions
        {
            Lanes = new Dictionary<int, TranslationSchedulerLaneOptions>
            {
                [ViewportPriorityGrouper.VisiblePriority] = new(DrainBatchSize: maxConcurrency, ApiSubmitDebounceMs: 0),
                [ViewportPriorityGrouper.NearbyPriority] = new(DrainBatchSize: maxConcurrency, ApiSubmitDebounceMs: 20),
                [ViewportPriorityGrouper.RestPriority] = new(DrainBatchSize: maxConcurrency, ApiSubmitDebounceMs: 20),
            },
        };
    }

    public TranslationSchedulerLaneOptions? GetLane(int priority)
    {
        return Lanes.TryGetValue(priority, out var options) ? options : null;
    }
}
