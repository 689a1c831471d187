using NxNlp.Translation;
using NxReader.Core.Models;

namespace NxReader.NlpPlugins.Services.Translation;

/// <summary>
/// Translates a batch of sentences, reporting each translation as it arrives.
/// </summary>
public interface ITranslationExecutor
{
    Task TranslateAsync(List<SentenceInfo> sentences, Func<SentenceInfo, string, Task> onSentenceReady, CancellationToken ct);
}

/// <summary>
/// Annotates the words of a batch of paragraphs, reporting each batch of results.
/// </summary>
public interface IWordAnnotationExecutor
{
    Task AnnotateAsync(
        IReadOnlyList<ParagraphData> paragraphs,
        Func<Dictionary<string, AnnotationWordResult>, int, int, Task> onBatchReady,
        CancellationToken ct);
}

public enum TranslationTaskStatus
{
    Pending,
    Running,
    Completed,
    Cancelled,
    Error,
}
