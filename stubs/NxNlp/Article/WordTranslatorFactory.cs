// Stand-in for NxNlp: the AI word translator, one chat request per batch of words.
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NxNlp.Llm;

namespace NxNlp.Article;

public interface IWordTranslator
{
    Task<IReadOnlyList<WordLookupResult>> TranslateAsync(
        IReadOnlyList<string> words, string sourceLang, string targetLang, WordLookupProfile profile, WordLookupRequestMode mode, CancellationToken ct);
}

public interface IWordTranslatorFactory
{
    IWordTranslator Create(string providerId, string apiKey, string? endpoint, string? model);
}

public sealed class WordTranslatorFactory(ILoggerFactory loggerFactory) : IWordTranslatorFactory
{
    private static readonly HttpClient Http = new();

    public IWordTranslator Create(string providerId, string apiKey, string? endpoint, string? model) =>
        new AiWordTranslator(apiKey, endpoint, model, loggerFactory.CreateLogger<AiWordTranslator>());

    private sealed class AiWordTranslator(string apiKey, string? endpoint, string? model, ILogger logger) : IWordTranslator
    {
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        public async Task<IReadOnlyList<WordLookupResult>> TranslateAsync(
            IReadOnlyList<string> words, string sourceLang, string targetLang, WordLookupProfile profile, WordLookupRequestMode mode, CancellationToken ct)
        {
            var entry = mode == WordLookupRequestMode.BriefReading ? "brief reading" : "compact";
            var use = profile == WordLookupProfile.Dictionary ? "a dictionary look-up" : "reading annotations";
            var systemPrompt =
                $"Give a {entry} dictionary entry for each word of the JSON array, from {sourceLang} to {targetLang}, for {use}. " +
                "Reply with only a JSON array of objects with the fields word, headword, phonetic, definition, firstDefinition, frequencyRank, isProperNoun; " +
                "leave out words you do not know.\n" +
                $"Target language: {targetLang}";
            logger.LogDebug("Word translation of {Count} words to {Target}", words.Count, targetLang);
            var reply = await ChatCompletion.SendAsync(Http, endpoint, apiKey, model, systemPrompt, JsonSerializer.Serialize(words), ct);
            var entries = JsonSerializer.Deserialize<List<WordEntry>>(ChatCompletion.StripFences(reply), JsonOptions) ?? [];
            return entries
                .Where(e => !string.IsNullOrWhiteSpace(e.Word))
                .Select(e => new WordLookupResult
                {
                    WordKey = e.Word!.Trim().ToLowerInvariant(),
                    DetailLevel = mode,
                    Headword = e.Headword,
                    Phonetic = e.Phonetic,
                    Definition = e.Definition,
                    FirstDefinition = e.FirstDefinition,
                    FrequencyRank = e.FrequencyRank,
                    IsProperNoun = e.IsProperNoun,
                })
                .ToList();
        }
    }

    private sealed record WordEntry(
        string? Word, string? Headword, string? Phonetic, string? Definition, string? FirstDefinition, int? FrequencyRank, bool IsProperNoun);
}
