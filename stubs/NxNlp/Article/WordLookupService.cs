// Stand-in for NxNlp: word look-up through the cache, the offline lexicons and the AI word translator, in that order.
using NxNlp.Lexicon;

namespace NxNlp.Article;

public sealed class WordLookupService(
    IWordTranslatorFactory wordTranslatorFactory,
    IEnumerable<ILiteralLexicon>? lexicons = null,
    IWordLookupCache? wordLookupCache = null,
    WordLookupServiceOptions? options = null)
{
    private readonly List<ILiteralLexicon> _lexicons = lexicons?.ToList() ?? [];
    private readonly WordLookupServiceOptions _options = options ?? new WordLookupServiceOptions();

    public async Task<WordLookupResponse> LookupAsync(WordLookupRequest request, CancellationToken ct = default)
    {
        var words = request.Words
            .Select(word => word.Trim().ToLowerInvariant())
            .Where(word => word.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        var mode = request.DetailLevel == WordLookupDetailLevel.Detailed ? WordLookupRequestMode.BriefReading : WordLookupRequestMode.Compact;
        var model = request.Model ?? "";
        var results = new Dictionary<string, WordLookupResult>(StringComparer.OrdinalIgnoreCase);

        if (wordLookupCache is not null && words.Count > 0)
        {
            var records = await wordLookupCache.LoadAsync(words, request.SourceLang, request.TargetLang, request.ProviderId, model, ct);
            foreach (var result in records.Select(record => record.Result))
            {
                if (result.DetailLevel == mode)
                    results[result.WordKey] = result;
                else if (mode == WordLookupRequestMode.BriefReading && request.ReturnPartialResults)
                    results.TryAdd(result.WordKey, result with { NeedsUpgrade = true });
            }
        }

        if (request.EnableOfflineLexicon)
        {
            var lexicons = _lexicons.Where(lexicon => SameLanguage(lexicon.FromLangTag, request.SourceLang) && SameLanguage(lexicon.ToLangTag, request.TargetLang)).ToList();
            foreach (var word in words.Where(word => !results.ContainsKey(word)))
            {
                var entry = lexicons.Select(lexicon => lexicon.LookupTextResult(word, request.SourceLang)).FirstOrDefault(text => !text.IsEmpty);
                if (entry is not null)
                {
                    results[word] = new WordLookupResult
                    {
                        WordKey = word,
                        DetailLevel = mode,
                        Headword = word,
                        Definition = entry.Text,
                        FirstDefinition = entry.Text.Split('\n')[0],
                    };
                }
            }
        }

        var missing = words.Where(word => !results.ContainsKey(word)).ToList();
        if (request.EnableAi && !string.IsNullOrWhiteSpace(request.ApiKey) && missing.Count > 0)
        {
            var translator = wordTranslatorFactory.Create(request.ProviderId, request.ApiKey, request.Endpoint, request.Model);
            foreach (var batch in missing.Chunk(Math.Max(1, _options.MaxWordsPerAiBatch)))
            {
                var aiResults = await translator.TranslateAsync(batch, request.SourceLang, request.TargetLang, request.Profile, mode, ct);
                foreach (var result in aiResults)
                    results[result.WordKey] = result;

                if (wordLookupCache is not null && aiResults.Count > 0)
                {
                    await wordLookupCache.SaveAsync(aiResults.Select(result => new WordLookupCacheRecord
                    {
                        SourceLang = request.SourceLang,
                        TargetLang = request.TargetLang,
                        ProviderId = request.ProviderId,
                        Model = model,
                        Result = result,
                    }), ct);
                }
            }

            missing = words.Where(word => !results.ContainsKey(word)).ToList();
        }

        return new WordLookupResponse { Results = results, MissingWords = missing };
    }

    private static bool SameLanguage(string a, string b) =>
        string.Equals(a.Split('-')[0], b.Split('-')[0], StringComparison.OrdinalIgnoreCase);
}
