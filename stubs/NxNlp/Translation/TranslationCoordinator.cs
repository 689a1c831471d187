// Stand-in for NxNlp: sentence translation through the chat API, with a per-content cache.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using NxNlp.Llm;
using NxNlp.Translation.Models;

namespace NxNlp.Translation;

public sealed record SentenceInfo(int ParagraphIndex, int SentenceIndex, string Text)
{
    /// <summary>Stable id of the sentence within its content.</summary>
    public string Id => $"p{ParagraphIndex}s{SentenceIndex}";
}

public sealed class TranslationRequest
{
    public string ContentId { get; init; } = "";
    public string SourceLang { get; init; } = "";
    public string TargetLang { get; init; } = "";
    public IReadOnlyList<SentenceInfo> Sentences { get; init; } = [];
    public string? ApiKey { get; init; }
    public string? Endpoint { get; init; }
    public string? Model { get; init; }
    public int Priority { get; init; }
}

public sealed record TranslationError(TranslationErrorKind Kind, string Message);

public sealed class TranslationCoordinator(HttpClient http)
{
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, string>> _cache = new(StringComparer.Ordinal);

    /// <summary>
    /// Reports cached sentences at once, sends the rest in one chat request and reports each answer.
    /// Failures go to <paramref name="onError"/>; cancellation is thrown.
    /// </summary>
    public async Task TranslateAsync(
        TranslationRequest request,
        Func<SentenceInfo, string, Task> onSentenceReady,
        Action<int, int>? onProgress,
        Func<TranslationError, Task>? onError,
        Action<IReadOnlyList<SentenceInfo>>? onApiSubmit,
        CancellationToken ct)
    {
        var cache = _cache.GetOrAdd(CacheKey(request.ContentId, request.SourceLang, request.TargetLang), _ => new(StringComparer.Ordinal));
        var total = request.Sentences.Count;
        var completed = 0;
        var pending = new List<SentenceInfo>();
        foreach (var sentence in request.Sentences)
        {
            if (!cache.TryGetValue(sentence.Text, out var cached))
            {
                pending.Add(sentence);
                continue;
            }
            await onSentenceReady(sentence, cached);
            onProgress?.Invoke(++completed, total);
        }

        if (pending.Count == 0)
            return;

        if (string.IsNullOrWhiteSpace(request.ApiKey))
        {
            await ReportAsync(onError, TranslationErrorKind.ApiKeyMissing, "API Key is not configured.");
            return;
        }

        onApiSubmit?.Invoke(pending);
        string[] translations;
        try
        {
            var systemPrompt =
                $"Translate each sentence of the JSON array from {request.SourceLang} to {request.TargetLang}. " +
                "Reply with only a JSON array of the translations, in the same order.\n" +
                $"Target language: {request.TargetLang}";
            var reply = await ChatCompletion.SendAsync(
                http, request.Endpoint, request.ApiKey, request.Model, systemPrompt,
                JsonSerializer.Serialize(pending.Select(s => s.Text)), ct);
            translations = JsonSerializer.Deserialize<string[]>(ChatCompletion.StripFences(reply)) ?? [];
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            var kind = (ex as HttpRequestException)?.StatusCode switch
            {
                HttpStatusCode.Unauthorized => TranslationErrorKind.Unauthorized,
                HttpStatusCode.TooManyRequests => TranslationErrorKind.RateLimited,
                _ => TranslationErrorKind.Failed,
            };
            await ReportAsync(onError, kind, ex.Message);
            return;
        }

        for (var i = 0; i < pending.Count && i < translations.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            cache[pending[i].Text] = translations[i];
            await onSentenceReady(pending[i], translations[i]);
            onProgress?.Invoke(++completed, total);
        }
    }

    /// <summary>Drops the cached translations of one content for one language pair.</summary>
    public Task InvalidateAllCacheAsync(string contentId, string sourceLang, string targetLang, CancellationToken ct)
    {
        _cache.TryRemove(CacheKey(contentId, sourceLang, targetLang), out _);
        return Task.CompletedTask;
    }

    private static string CacheKey(string contentId, string sourceLang, string targetLang) =>
        $"{contentId}|{sourceLang}|{targetLang}";

    private static Task ReportAsync(Func<TranslationError, Task>? onError, TranslationErrorKind kind, string message) =>
        onError?.Invoke(new TranslationError(kind, message)) ?? Task.CompletedTask;
}
