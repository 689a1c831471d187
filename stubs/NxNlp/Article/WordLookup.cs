// Stand-in for NxNlp: the word look-up types, as the plug-in and its cache use them.
namespace NxNlp.Article;

public enum WordLookupProfile
{
    Full,
    Dictionary,
}

public enum WordLookupDetailLevel
{
    Quick,
    Detailed,
}

/// <summary>How much of an entry a result holds: Compact answers Quick, BriefReading answers Detailed.</summary>
public enum WordLookupRequestMode
{
    Compact,
    BriefReading,
}

public sealed class WordLookupRequest
{
    public IReadOnlyList<string> Words { get; init; } = [];
    public string SourceLang { get; init; } = "en";
    public string TargetLang { get; init; } = "zh";
    public string ProviderId { get; init; } = "openai";
    public string? ApiKey { get; init; }
    public string? Endpoint { get; init; }
    public string? Model { get; init; }
    public WordLookupProfile Profile { get; init; }
    public WordLookupDetailLevel DetailLevel { get; init; }
    public bool EnableOfflineLexicon { get; init; }
    public bool EnableAi { get; init; }
    public bool ReturnPartialResults { get; init; }
}

public sealed record WordLookupResult
{
    public string WordKey { get; init; } = "";
    public WordLookupRequestMode DetailLevel { get; init; }
    public string? Headword { get; init; }
    public string? Phonetic { get; init; }
    public string? Definition { get; init; }
    public string? FirstDefinition { get; init; }
    public string? ReferenceId { get; init; }
    public int? FrequencyRank { get; init; }
    public bool IsProperNoun { get; init; }
    public bool NeedsUpgrade { get; init; }
}

public sealed class WordLookupResponse
{
    /// <summary>Results keyed by lower-case word.</summary>
    public required IReadOnlyDictionary<string, WordLookupResult> Results { get; init; }
    public required IReadOnlyList<string> MissingWords { get; init; }
}

public sealed class WordLookupServiceOptions
{
    public int MaxWordsPerAiBatch { get; init; } = 200;
}

public sealed class WordLookupCacheRecord
{
    public string SourceLang { get; init; } = "";
    public string TargetLang { get; init; } = "";
    public string ProviderId { get; init; } = "";
    public string Model { get; init; } = "";
    public required WordLookupResult Result { get; init; }
}

public interface IWordLookupCache
{
    Task<IReadOnlyList<WordLookupCacheRecord>> LoadAsync(
        IReadOnlyList<string> words, string sourceLang, string targetLang, string providerId, string model, CancellationToken ct = default);

    Task SaveAsync(IEnumerable<WordLookupCacheRecord> records, CancellationToken ct = default);
}
