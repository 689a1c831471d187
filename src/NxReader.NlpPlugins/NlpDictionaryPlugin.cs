/*
 * Resolves a single word for the reader's dictionary popup. It first tries the offline lexicon and
 * returns a hit at once. If that hit is marked as needing an upgrade and an API key exists, it
 * also starts a background AI lookup whose result this method ignores. If the lexicon has no
 * entry, it runs an AI-enabled lookup, but only when a key is configured, and otherwise returns
 * null. Both phases match results by the lowercased, trimmed word.
 */
using NxNlp.Article;
using NxNlp.Lexicon;
using NxReader.Core.Contracts.Plugins;
using NxReader.Core.Models;

namespace NxReader.NlpPlugins;

/// <summary>
/// Dictionary plugin that uses the NLP WordLookupService (offline lexicon + AI fallback)
/// to serve word lookups on demand in the reader.
/// </summary>
public sealed class NlpDictionaryPlugin : IReaderDictionaryPlugin
{
    private readonly WordLookupService _wordLookupService;
    private readonly INlpPluginConfig _config;

    /// <summary>
    /// Builds a private WordLookupService with its own translator factory, which has no logging,
    /// and a new in-memory cache.
    /// </summary>
    public NlpDictionaryPlugin(IEnumerable<ILiteralLexicon> lexicons, INlpPluginConfig config)
        : this(
            new WordLookupService(
                new WordTranslatorFactory(Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance),
                lexicons,
                wordLookupCache: new MemoryWordLookupCache(),
                options: new WordLookupServiceOptions
                {
                    MaxWordsPerAiBatch = 1000
                }),
            config)
    {
    }

    public NlpDictionaryPlugin(WordLookupService wordLookupService, INlpPluginConfig config)
    {
        _wordLookupService = wordLookupService;
        _config = config;
    }

    public async Task<ReaderDictionaryLookupResult?> LookupAsync(
        ReaderDictionaryLookupRequest request,
        CancellationToken ct = default)
    {
        // A null or blank word returns null without any lookup.
        if (string.IsNullOrWhiteSpace(request.Word))
            return null;

        var word = request.Word.Trim();
        // The source language is the first non-blank of the word's own language, the request
        // source, the configured second language, then "en". The target language is the first
        // non-blank of the request target, the native language, then "zh".
        var sourceLanguage = FirstNonEmpty(request.WordLanguage, request.SourceLanguage, _config.SecondLanguage, "en") ?? "en";
        var targetLanguage = FirstNonEmpty(request.TargetLanguage, _config.NativeLanguage, "zh") ?? "zh";
        var providerId = string.IsNullOrWhiteSpace(_config.AiProviderId) ? "openai" : _config.AiProviderId;

        // Phase 1: Offline lexicon lookup (always, even without API key).
        var offlineLookup = await _wordLookupService.LookupAsync(new WordLookupRequest
        {
            Words = new[] { word },
            SourceLang = sourceLanguage,
            TargetLang = targetLanguage,
            ProviderId = providerId,
            Model = _config.AiModel,
            Profile = WordLookupProfile.Dictionary,
            DetailLevel = WordLookupDetailLevel.Detailed,
            EnableOfflineLexicon = true,
            EnableAi = false,
            ReturnPartialResults = true,
        }, ct);

        // A result filed under any key other than the lowercased word counts as a miss and falls
        // through to phase 2.
        if (offlineLookup.Results.TryGetValue(word.ToLowerInvariant(), out var cachedOrOffline))
        {
            // The upgrade runs in the background without the caller's cancellation token. Any
            // exception is swallowed and its result is discarded here. The caller gets the offline
            // result immediately, with NeedsUpgrade still true.
            if (cachedOrOffline.NeedsUpgrade && !string.IsNullOrWhiteSpace(_config.AiApiKey))
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _wordLookupService.LookupAsync(new WordLookupRequest
                        {
                            Words = new[] { word },
                            SourceLang = sourceLanguage,
                            TargetLang = targetLanguage,
                            ProviderId = providerId,
                            ApiKey = _config.AiApiKey,
                            Endpoint = _config.AiEndpoint,
                            Model = _config.AiModel,
                            Profile = WordLookupProfile.Dictionary,
                            DetailLevel = WordLookupDetailLevel.Detailed,
                            EnableOfflineLexicon = false,
                            EnableAi = true,
                        });
                    }
                    catch
                    {
                    }
                });
            }
            return ToReaderDictionaryLookupResult(word, cachedOrOffline);
        }

        // Phase 2: AI fallback — only when the offline lexicon has no result for this word.
        if (string.IsNullOrWhiteSpace(_config.AiApiKey))
            return null;

        // This lookup enables both the lexicon and AI, and unlike the background upgrade it
        // respects cancellation.
        var lookup = await _wordLookupService.LookupAsync(new WordLookupRequest
        {
            Words = new[] { word },
            SourceLang = sourceLanguage,
            TargetLang = targetLanguage,
            ProviderId = providerId,
            ApiKey = _config.AiApiKey,
            Endpoint = _config.AiEndpoint,
            Model = _config.AiModel,
            Profile = WordLookupProfile.Dictionary,
            DetailLevel = WordLookupDetailLevel.Detailed,
            EnableOfflineLexicon = true,
            EnableAi = true,
        }, ct);

        // Also returns null when AI gives no entry for the word.
        if (!lookup.Results.TryGetValue(word.ToLowerInvariant(), out var cachedAiResult))
            return null;

        return ToReaderDictionaryLookupResult(word, cachedAiResult);
    }

    /// <summary>
    /// A missing reference id falls back to the lowercased word, so ReferenceId is always set.
    /// </summary>
    private static ReaderDictionaryLookupResult? ToReaderDictionaryLookupResult(string word, WordLookupResult result)
    {
        return new ReaderDictionaryLookupResult
        {
            Headword = result.Headword,
            Phonetic = result.Phonetic,
            Definition = result.Definition,
            FirstDefinition = result.FirstDefinition,
            ReferenceId = result.ReferenceId ?? word.ToLowerInvariant(),
            FrequencyRank = result.FrequencyRank,
            IsProperNoun = result.IsProperNoun,
            NeedsUpgrade = result.NeedsUpgrade,
        };
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or null if none qualifies.
    /// For example, ("", " fr ", "en") gives "fr".
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
    }
}
