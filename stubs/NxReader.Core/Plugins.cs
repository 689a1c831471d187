// Stand-in for NxReader.Core: the plug-in contracts the host defines, as the plug-in calls them.
using NxReader.Core.Models;

namespace NxReader.Core.Contracts.Plugins;

public interface IReaderAnnotationPlugin
{
    Task<Dictionary<string, AnnotationWordResult>> TranslateWordsAsync(
        string text, string? sourceLang, string? targetLang, CancellationToken ct = default);

    Task<Dictionary<string, AnnotationWordResult>> TranslateWordsStreamingAsync(
        string text, string? sourceLang, string? targetLang,
        Func<Dictionary<string, AnnotationWordResult>, int, int, Task> onBatchReady, CancellationToken ct = default);

    Task<Dictionary<string, string>> TranslateSentencesAsync(
        string text, string sourceLang, string targetLang, CancellationToken ct = default);

    Task<Dictionary<string, string>> TranslateSentencesStreamingAsync(
        string text, string sourceLang, string targetLang,
        Func<Dictionary<string, string>, int, int, Task> onBatchReady, CancellationToken ct = default);

    Task ClearSentenceCacheAsync(string text, string sourceLang, IReadOnlyList<string> targetLangs, CancellationToken ct = default);
}

public interface IReaderDictionaryPlugin
{
    Task<ReaderDictionaryLookupResult?> LookupAsync(ReaderDictionaryLookupRequest request, CancellationToken ct = default);
}

public interface IReaderWordbookPlugin
{
    Task SaveWordAsync(string word, string bookId, CancellationToken ct = default);
    Task<bool> IsWordSavedAsync(string word, CancellationToken ct = default);
    Task RemoveWordAsync(string word, CancellationToken ct = default);
}

public interface IReaderWordLearningPlugin
{
    Task<ReaderWordProgressResult> MarkAsync(string refId, string krankKey, string bookId, CancellationToken ct = default);
    Task<ReaderWordProgressResult> AnswerAsync(string refId, string answer, string krankKey, string bookId, CancellationToken ct = default);
}

public interface IReaderEasyReadPlugin
{
    Task<ReaderEasyReadResult> TranslateAsync(ReaderEasyReadRequest request, CancellationToken ct = default);
}

public interface IReaderTranslationWorkflow : IDisposable
{
    bool IsTranslating { get; }
    bool TranslationDone { get; }
    int TranslatingCompleted { get; }
    int TranslatingTotal { get; }
    string? TranslationError { get; }
    string GetProgressVisibilityClass();
    Task HandleViewportChangedAsync();
    Task TriggerAsync();
    Task TriggerAssistedReadingOverlayAsync(Dictionary<string, string[]>? retainedSentences = null);
    Task RetranslateChapterAsync();
    void Cancel(bool clearScheduler, bool resetProgress, bool cancelTrigger = true);
}

public interface IReaderTranslationWorkflowFactory
{
    IReaderTranslationWorkflow Create(IReaderTranslationHost host);
}

/// <summary>The host's reader view, as the translation workflow drives it.</summary>
public interface IReaderTranslationHost
{
    ReaderEasyReadMode EasyReadMode { get; }
    string ReaderBookId { get; }
    int CurrentChapterIndex { get; }
    string SourceLanguage { get; set; }
    string TargetLanguage { get; }
    ReaderChapterContent? Content { get; }
    IReadOnlyList<string> ResolveTargetLanguages();

    /// <summary>Returns <c>{"topParaIdx":n,"bottomParaIdx":m}</c>.</summary>
    Task<string?> ReadViewportRangeJsonAsync();

    /// <summary>Returns <c>[{"index":n,"text":"…"}]</c>.</summary>
    Task<string?> ReadParagraphTextsJsonAsync();

    Task SetParallelTranslationSessionAsync(int sessionVersion);
    Task RequestRefreshAsync();
    Task PushAnnotationResultAsync(string json);
    Task ResetChapterTranslationsAsync();
    Task PushContentViewSentencesAsync(Dictionary<string, string[]> translations, IReadOnlyDictionary<string, string> sourceSentences);

    Task PushParallelSentencesAsync(
        Dictionary<string, string[]> translations, int ready, int total,
        IReadOnlyDictionary<string, string> sourceSentences, int? sessionVersion);
}

public interface IReaderReadAloudPlugin
{
    bool IsPlaying { get; }
    bool IsPaused { get; }
    event Action<int>? OnHighlightChanged;
    event Action? OnPlaybackEnded;
    Task StartAsync(IReadOnlyList<TtsSentence> sentences, string? language = null, int startIndex = 0, int speed = 0);
    Task SpeakTextAsync(string text, string? language = null, CancellationToken ct = default);
    Task StopAsync();
    Task PauseAsync();
    Task ResumeAsync();
    void SetSpeed(int speed);
}

public sealed record TtsSentence(int Index, string Text);
