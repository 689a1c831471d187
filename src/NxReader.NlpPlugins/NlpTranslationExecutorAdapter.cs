/*
 * Wraps a TranslationCoordinator behind the plugin's translation-executor interface. The content
 * id, language pair, API key and optional endpoint and model are fixed at construction, so each
 * TranslateAsync call only supplies the sentences. Each call builds a priority-0 request and
 * passes ready sentences straight to the caller's callback. Sentences sent to the API are relayed
 * through OnApiSubmit, and a reported coordinator error becomes a TranslationException once the
 * coordinator's call has returned.
 */
using NxNlp.Translation;
using NxReader.Core.Services.Translation;

namespace NxReader.NlpPlugins;

/// <summary>
/// Adapts NxNlp's TranslationCoordinator to NxReader's ITranslationExecutor
/// so the plugin-owned workflow can use it without a direct dependency.
/// </summary>
internal sealed class NlpTranslationExecutorAdapter : NxReader.NlpPlugins.Services.Translation.ITranslationExecutor
{
    private readonly TranslationCoordinator _coordinator;
    private readonly string _contentId;
    private readonly string _sourceLang;
    private readonly string _targetLang;
    private readonly string _apiKey;
    private readonly string? _endpoint;
    private readonly string? _model;

    public NlpTranslationExecutorAdapter(
        TranslationCoordinator coordinator,
        string contentId,
        string sourceLang,
        string targetLang,
        string apiKey,
        string? endpoint = null,
        string? model = null)
    {
        _coordinator = coordinator;
        _contentId = contentId;
        _sourceLang = sourceLang;
        _targetLang = targetLang;
        _apiKey = apiKey;
        _endpoint = endpoint;
        _model = model;
    }

    /// <summary>
    /// Optional callback invoked with the sentences submitted to the translation API.
    /// </summary>
    public Action<IReadOnlyList<SentenceInfo>>? OnApiSubmit { get; set; }

    public async Task TranslateAsync(
        List<SentenceInfo> sentences,
        Func<SentenceInfo, string, Task> onSentenceReady,
        CancellationToken ct)
    {
        var request = new TranslationRequest
        {
            ContentId = _contentId,
            SourceLang = _sourceLang,
            TargetLang = _targetLang,
            Sentences = sentences,
            ApiKey = _apiKey,
            Endpoint = _endpoint,
            Model = _model,
            Priority = 0
        };

        // The error callback only records the latest reported error and throws nothing, so the
        // coordinator runs to completion before the error surfaces below.
        TranslationError? translationError = null;
        // OnApiSubmit is read each time the coordinator invokes the lambda, not when this call
        // starts, so a handler assigned later still receives submissions; with no handler the call
        // is skipped.
        await _coordinator.TranslateAsync(request, onSentenceReady, null, async error =>
        {
            translationError = error;
        }, apiSentences => OnApiSubmit?.Invoke(apiSentences), ct);

        if (translationError is not null)
        {
            // The error kind's name is the exception's first argument, paired with the error
            // message.
            throw new TranslationException(translationError.Kind.ToString(), translationError.Message);
        }
    }
}
