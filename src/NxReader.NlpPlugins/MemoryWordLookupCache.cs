/*
 * Caches word lookup records in a concurrent dictionary keyed by provider, model, source language,
 * target language, word and detail level. SaveAsync stores each record under a key built from its
 * own fields. LoadAsync rebuilds the matching keys from a word list and returns the records it
 * finds.
 */
using NxNlp.Article;

namespace NxReader.NlpPlugins;

internal sealed class MemoryWordLookupCache : IWordLookupCache
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, WordLookupCacheRecord> _records = new(StringComparer.OrdinalIgnoreCase);

    public Task<IReadOnlyList<WordLookupCacheRecord>> LoadAsync(
        IReadOnlyList<string> words,
        string sourceLang,
        string targetLang,
        string providerId,
        string model,
        CancellationToken ct = default)
    {
        var prefix = BuildPrefix(sourceLang, targetLang, providerId, model);
        // Each word is trimmed and lowercased, blank words are dropped and repeats are removed.
        // Each remaining word is then looked up under both the Compact and the BriefReading mode.
        // For example, provider " X ", model null, "en" to "de" and word " Tree " give keys that
        // start with "x||en|de|tree|" and end with each mode's number. Missing keys are skipped,
        // so the result can be empty or hold up to two records per word.
        var records = words
            .Select(word => word.Trim().ToLowerInvariant())
            .Where(word => !string.IsNullOrWhiteSpace(word))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .SelectMany(word => new[] { $"{prefix}|{word}|{(int)WordLookupRequestMode.Compact}", $"{prefix}|{word}|{(int)WordLookupRequestMode.BriefReading}" })
            .Where(_records.ContainsKey)
            .Select(key => _records[key])
            .ToArray();

        return Task.FromResult<IReadOnlyList<WordLookupCacheRecord>>(records);
    }

    public Task SaveAsync(IEnumerable<WordLookupCacheRecord> records, CancellationToken ct = default)
    {
        foreach (var record in records)
        {
            // A later record with the same key replaces the earlier one. WordKey is used as given,
            // so LoadAsync finds a record only if its WordKey matches the trimmed, lowercased
            // word, ignoring case.
            _records[BuildKey(record)] = record;
        }

        return Task.CompletedTask;
    }

    private static string BuildKey(WordLookupCacheRecord record)
        => $"{BuildPrefix(record.SourceLang, record.TargetLang, record.ProviderId, record.Model)}|{record.Result.WordKey}|{(int)record.Result.DetailLevel}";

    private static string BuildPrefix(string sourceLang, string targetLang, string providerId, string model)
        => string.Join('|', providerId.Trim().ToLowerInvariant(), (model ?? string.Empty).Trim().ToLowerInvariant(), sourceLang.Trim().ToLowerInvariant(), targetLang.Trim().ToLowerInvariant());
}
