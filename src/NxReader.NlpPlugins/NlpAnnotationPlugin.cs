/*
 * Collects reading annotations for a block of text: word glosses come from WordLookupService and
 * sentence translations come from TranslationCoordinator. Word translation runs in two passes over
 * the same results dictionary. The first pass uses only the offline lexicon and needs no API key.
 * The second pass uses AI, runs only when some words are still missing and a key is configured,
 * and is sent only those missing words. The streaming callback fires at most twice, once per pass,
 * so callers can show offline results before the AI pass finishes. Sentence translation needs an
 * API key and fills one dictionary keyed by sentence text.
 */
using System.Text;
using NxNlp.Article;
using NxReader.Core.Contracts.Plugins;
using NxNlp.Translation;
using NxReader.Core.Models;

namespace NxReader.NlpPlugins;

public sealed class NlpAnnotationPlugin : IReaderAnnotationPlugin
{
    /// <summary>
    /// Caps how many distinct words one call will look up. The convenience constructor passes the
    /// same value as MaxWordsPerAiBatch, so a capped list never exceeds that batch size.
    /// </summary>
    private const int MaxDistinctWordsPerRequest = 1000;
    private readonly WordLookupService _wordLookupService;
    private readonly TranslationCoordinator _translationCoordinator;
    private readonly INlpPluginConfig _config;

    /// <summary>
    /// Builds a private WordLookupService with its own new MemoryWordLookupCache, so each instance
    /// made this way has a cache that no other instance shares.
    /// </summary>
    public NlpAnnotationPlugin(
        IWordTranslatorFactory wordTranslatorFactory,
        TranslationCoordinator translationCoordinator,
        INlpPluginConfig config)
        : this(
            new WordLookupService(
                wordTranslatorFactory,
                wordLookupCache: new MemoryWordLookupCache(),
                options: new WordLookupServiceOptions
                {
                    MaxWordsPerAiBatch = MaxDistinctWordsPerRequest
                }),
            translationCoordinator,
            config)
    {
    }

    public NlpAnnotationPlugin(
        WordLookupService wordLookupService,
        TranslationCoordinator translationCoordinator,
        INlpPluginConfig config)
    {
        _wordLookupService = wordLookupService;
        _translationCoordinator = translationCoordinator;
        _config = config;
    }

    /// <summary>
    /// Runs the streaming path with a callback that does nothing, so it returns the same merged
    /// dictionary, containing offline and AI results together.
    /// </summary>
    public async Task<Dictionary<string, AnnotationWordResult>> TranslateWordsAsync(
        string text,
        string? sourceLang,
        string? targetLang,
        CancellationToken ct = default)
    {
        return await TranslateWordsStreamingAsync(
            text,
            sourceLang,
            targetLang,
            (_, _, _) => Task.CompletedTask,
            ct);
    }

    /// <summary>
    /// The callback receives a batch, the number of words resolved so far and the number of words
    /// requested. For example, with 10 words, 4 found offline and 5 by AI, it is called with (4
    /// entries, 4, 10) and then (5 entries, 9, 10). Words that neither pass resolves are left out,
    /// so the running count can stay below the total.
    /// </summary>
    public async Task<Dictionary<string, AnnotationWordResult>> TranslateWordsStreamingAsync(
        string text,
        string? sourceLang,
        string? targetLang,
        Func<Dictionary<string, AnnotationWordResult>, int, int, Task> onBatchReady,
        CancellationToken ct = default)
    {
        var apiKey = _config.AiApiKey;

        // Missing languages default to "en" for the source and to the configured native language,
        // then "zh", for the target. A blank provider id becomes "openai".
        var source = sourceLang ?? "en";
        var target = targetLang ?? _config.NativeLanguage ?? "zh";
        var providerId = string.IsNullOrWhiteSpace(_config.AiProviderId) ? "openai" : _config.AiProviderId;

        // Words are kept in order of first appearance, so the cap drops words that appear late in
        // the text.
        var words = ExtractWords(text ?? string.Empty);
        if (words.Count > MaxDistinctWordsPerRequest)
            words = words.Take(MaxDistinctWordsPerRequest).ToList();

        // Empty or word-free text returns before any lookup or key check, so it never throws
        // ApiKeyMissing and never calls the callback.
        if (words.Count == 0)
            return new Dictionary<string, AnnotationWordResult>(StringComparer.Ordinal);

        var totalWordCount = words.Count;
        // Keys match case-insensitively, so AI results later overwrite offline entries regardless
        // of letter case.
        var results = new Dictionary<string, AnnotationWordResult>(StringComparer.OrdinalIgnoreCase);

        // First pass: offline lexicon only (always, even without AI key).
        var immediateLookup = await _wordLookupService.LookupAsync(new WordLookupRequest
        {
            Words = words,
            SourceLang = source,
            TargetLang = target,
            ProviderId = providerId,
            Model = _config.AiModel,
            Profile = WordLookupProfile.Full,
            DetailLevel = WordLookupDetailLevel.Quick,
            EnableOfflineLexicon = true,
            EnableAi = false,
        }, ct);

        MergeWordLookupResults(results, immediateLookup.Results);

        if (results.Count > 0)
        {
            // A copy is passed, so the AI results merged in later do not change the dictionary the
            // callback already holds.
            await onBatchReady(
                new Dictionary<string, AnnotationWordResult>(results, StringComparer.OrdinalIgnoreCase),
                results.Count,
                totalWordCount);
        }

        // If the offline pass resolved every word, AI is never called, even when a key is set.
        if (immediateLookup.MissingWords.Count == 0)
            return results;

        // Without a key, the call throws only when the offline pass found nothing at all. If 3 of
        // 10 words were found, those 3 are returned without an error.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            // Without API key we cannot resolve the remaining words via AI.
            // Return whatever the offline lexicon found.
            if (results.Count == 0)
                throw new NxReader.Core.Services.Translation.TranslationException("ApiKeyMissing", "API Key is not configured.");
            return results;
        }

        // Second pass: AI translation for the missing words.
        var lookup = await _wordLookupService.LookupAsync(new WordLookupRequest
        {
            Words = immediateLookup.MissingWords,
            SourceLang = source,
            TargetLang = target,
            ProviderId = providerId,
            ApiKey = apiKey,
            Endpoint = _config.AiEndpoint,
            Model = _config.AiModel,
            Profile = WordLookupProfile.Full,
            DetailLevel = WordLookupDetailLevel.Quick,
            EnableOfflineLexicon = false,
            EnableAi = true,
        }, ct);

        // The second pass covers only the words still missing, so it normally adds new keys and
        // does not replace offline ones.
        var aiResults = ToAnnotationResults(lookup.Results);
        foreach (var (k, v) in aiResults)
            results[k] = v;

        if (aiResults.Count > 0)
        {
            // This callback receives only the AI batch, not all results, but its count is the
            // running total.
            await onBatchReady(aiResults, results.Count, totalWordCount);
        }

        return results;
    }

    /// <summary>
    /// Unlike word translation, a missing API key here quietly returns an empty dictionary and does
    /// not throw.
    /// </summary>
    public async Task<Dictionary<string, string>> TranslateSentencesAsync(
        string text,
        string sourceLang,
        string targetLang,
        CancellationToken ct = default)
    {
        var apiKey = _config.AiApiKey;
        if (string.IsNullOrWhiteSpace(apiKey))
            return new Dictionary<string, string>(StringComparer.Ordinal);

        // Each sentence gets its position as its index, and a fixed 0 as its second argument.
        var sentences = SplitSentences(text)
            .Select((s, i) => new SentenceInfo(i, 0, s))
            .ToList();

        // A new ContentId is generated on every call, so no two calls share an identifier.
        var request = new TranslationRequest
        {
            ApiKey = apiKey,
            Endpoint = _config.AiEndpoint,
            Model = _config.AiModel,
            ContentId = $"inline-{Guid.NewGuid():N}",
            Sentences = sentences,
            SourceLang = sourceLang,
            TargetLang = targetLang,
        };

        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        await _translationCoordinator.TranslateAsync(
            request,
            (sentence, translation) =>
            {
                // Results are keyed by sentence text. If the same sentence occurs twice, the
                // dictionary keeps one entry, holding the last translation delivered.
                dict[sentence.Text] = translation;
                return Task.CompletedTask;
            },
            null,
            null,
            null,
            ct);

        return dict;
    }

    public async Task<Dictionary<string, string>> TranslateSentencesStreamingAsync(
        string text,
        string sourceLang,
        string targetLang,
        Func<Dictionary<string, string>, int, int, Task> onBatchReady,
        CancellationToken ct = default)
    {
        // Streaming here is not incremental: it waits for the whole translation and then calls the
        // callback once, with the count passed as both progress and total.
        var result = await TranslateSentencesAsync(text, sourceLang, targetLang, ct);
        if (result.Count > 0)
        {
            await onBatchReady(result, result.Count, result.Count);
        }
        return result;
    }

    /// <summary>
    /// No sentence cache is kept by this class, so there is nothing to clear.
    /// </summary>
    public Task ClearSentenceCacheAsync(string text, string sourceLang, IReadOnlyList<string> targetLangs, CancellationToken ct = default)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Splits on whitespace and trims surrounding punctuation. Tokens of one character, or
    /// containing anything other than letters, hyphens and apostrophes, are skipped. The rest are
    /// lowercased and deduplicated. For example, "Don't stop, DON'T 3rd!" yields "don't" and
    /// "stop".
    /// </summary>
    private static List<string> ExtractWords(string text)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var words = new List<string>();
        foreach (var token in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = token.Trim(',', '.', ';', ':', '!', '?', '"', '\'', '(', ')', '[', ']');
            if (trimmed.Length <= 1)
                continue;
            if (!trimmed.All(c => char.IsLetter(c) || c == '-' || c == '\''))
                continue;
            var lower = trimmed.ToLowerInvariant();
            if (seen.Add(lower))
                words.Add(lower);
        }
        return words;
    }

    /// <summary>
    /// Ends a sentence after each ASCII or full-width terminator and keeps the terminator. For
    /// example, "Hi! Bye" gives "Hi!" and "Bye", and trailing text without a terminator becomes the
    /// last sentence.
    /// </summary>
    private static List<string> SplitSentences(string text)
    {
        var result = new List<string>();
        var buffer = new StringBuilder();
        foreach (var ch in text)
        {
            buffer.Append(ch);
            if (ch is '.' or '!' or '?' or '。' or '！' or '？')
            {
                var s = buffer.ToString().Trim();
                if (s.Length > 0)
                    result.Add(s);
                buffer.Clear();
            }
        }
        var remainder = buffer.ToString().Trim();
        if (remainder.Length > 0)
            result.Add(remainder);
        return result;
    }

    private static void MergeWordLookupResults(
        IDictionary<string, AnnotationWordResult> results,
        IReadOnlyDictionary<string, WordLookupResult> lookupResults)
    {
        // Later entries overwrite existing keys, compared case-insensitively through the target
        // dictionary.
        foreach (var (key, value) in ToAnnotationResults(lookupResults))
            results[key] = value;
    }

    private static Dictionary<string, AnnotationWordResult> ToAnnotationResults(
        IReadOnlyDictionary<string, WordLookupResult> lookupResults)
    {
        // When the lookup gives no reference id, the lookup key is used instead, so RefId is never
        // null.
        return lookupResults.ToDictionary(
            pair => pair.Key,
            pair => new AnnotationWordResult
            {
                Hw = pair.Value.Headword,
                Phonetic = pair.Value.Phonetic,
                Def = pair.Value.Definition,
                FirstDef = pair.Value.FirstDefinition,
                RefId = pair.Value.ReferenceId ?? pair.Key,
                FreqRank = pair.Value.FrequencyRank,
                IsPropNoun = pair.Value.IsProperNoun,
            },
            StringComparer.OrdinalIgnoreCase);
    }
}
