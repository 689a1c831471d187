// Stand-in for NxReader.Core: the models the host defines, with the members the plug-in uses.
namespace NxReader.Core.Models;

public sealed class AnnotationWordResult
{
    public string? Hw { get; set; }
    public string? Phonetic { get; set; }
    public string? Def { get; set; }
    public string? FirstDef { get; set; }
    public string? RefId { get; set; }
    public int? FreqRank { get; set; }
    public bool IsPropNoun { get; set; }
    public string? KrankKey { get; set; }
    public int Level { get; set; }
}

public sealed class ReaderDictionaryLookupRequest
{
    public string? Word { get; init; }
    public string? WordLanguage { get; init; }
    public string? SourceLanguage { get; init; }
    public string? TargetLanguage { get; init; }
}

public sealed class ReaderDictionaryLookupResult
{
    public string? Headword { get; init; }
    public string? Phonetic { get; init; }
    public string? Definition { get; init; }
    public string? FirstDefinition { get; init; }
    public string? ReferenceId { get; init; }
    public int? FrequencyRank { get; init; }
    public bool IsProperNoun { get; init; }
    public bool NeedsUpgrade { get; init; }
}

public sealed class ReaderWordProgressResult
{
    public string? Krank { get; init; }
    public string? ReferenceId { get; init; }
}

public sealed record ReaderDigestQa(string Question, string Answer);

public sealed record ReaderDigest(
    string Id,
    string PrimaryLanguage,
    string SecondaryLanguage,
    string SummarySource,
    string SummaryTarget,
    IReadOnlyList<string> KeywordsSource,
    IReadOnlyList<string> KeywordsTarget,
    IReadOnlyList<ReaderDigestQa> QaListSource,
    IReadOnlyList<ReaderDigestQa> QaListTarget,
    DateTimeOffset UpdatedAt);

public sealed class ReaderDigestGenerateRequest
{
    public string BookId { get; init; } = "";
    public int ChapterIndex { get; init; }
    public string ChapterText { get; init; } = "";
    public string PrimaryLanguage { get; init; } = "en";
    public string SecondaryLanguage { get; init; } = "zh";
    public string? ApiKey { get; init; }
    public string? Endpoint { get; init; }
    public string? Model { get; init; }
}

public sealed class ReaderEasyReadRequest
{
    public string Text { get; init; } = "";
}

public sealed record ReaderEasyReadResult(
    int Mode,
    bool WordOverlay,
    string SourceLang,
    Dictionary<string, AnnotationWordResult> Words,
    Dictionary<string, string[]>? Sentences,
    int TargetLangCount);

/// <summary>The chapter the reader shows.</summary>
public sealed class ReaderChapterContent
{
    public string? HtmlContent { get; init; }
}

public enum ReaderEasyReadMode
{
    None,
    Words,
    Sentences,
    Parallel,
    SentencesWithWords,
    ParallelWithWords,
}
