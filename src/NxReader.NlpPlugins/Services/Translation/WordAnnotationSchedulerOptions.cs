/*
 * Maps each grouper priority to the number of paragraphs handled per chunk in that lane. The
 * default chunk size grows from 5 for visible to 12 for nearby and 24 for the remaining lane.
 */
namespace NxReader.NlpPlugins.Services.Translation;

/// <summary>
/// Lane settings shared by the word annotation schedulers.
/// </summary>
public sealed record WordAnnotationSchedulerLaneOptions(int ChunkParagraphCount);

/// <summary>
/// Lane configuration shared by visible-content word annotation schedulers.
/// </summary>
public sealed class WordAnnotationSchedulerOptions
{
    public required IReadOnlyDictionary<int, WordAnnotationSchedulerLaneOptions> Lanes { get; init; }

    public static WordAnnotationSchedulerOptions CreateDefault()
    {
        return new WordAnnotationSchedulerOptions
        {
            Lanes = new Dictionary<int, WordAnnotationSchedulerLaneOptions>
            {
                [ViewportPriorityGrouper.VisiblePriority] = new(ChunkParagraphCount: 5),
                [ViewportPriorityGrouper.NearbyPriority] = new(ChunkParagraphCount: 12),
                [ViewportPriorityGrouper.RestPriority] = new(ChunkParagraphCount: 24),
            },
        };
    }

    public WordAnnotationSchedulerLaneOptions GetLane(int priority)
    {
        // A priority with no entry gets int.MaxValue as its chunk size rather than an exception.
        return Lanes.TryGetValue(priority, out var options)
            ? options
            : new WordAnnotationSchedulerLaneOptions(int.MaxValue);
    }
}
