/*
 * Provides one shared lexicon that answers every lookup with an empty result, so code that needs
 * an ILiteLemmaLexicon can run with no dictionary data behind it.
 */
using NxNlp.Lexicon;

namespace NxReader.NlpPlugins;

/// <summary>
/// No-op lite lemma lexicon.
/// All lookups return empty results.
/// </summary>
public sealed class NoOpLiteLemmaLexicon : ILiteLemmaLexicon
{
    public static NoOpLiteLemmaLexicon Instance { get; } = new();

    /// <summary>
    /// The private constructor makes Instance the only object of this type.
    /// </summary>
    private NoOpLiteLemmaLexicon() { }

    public string ShortName => "Entries";
    public string Name => "No-op Lite Lemma Lexicon";
    /// <summary>
    /// Title is the one settable member, and because Instance is shared, a value set here is seen
    /// by every user of it.
    /// </summary>
    public string Title { get; set; } = string.Empty;
    public string FromLangTag => "en";
    public string ToLangTag => "zh";

    /// <summary>
    /// Dispose does nothing, so disposing the shared Instance leaves it usable.
    /// </summary>
    public void Dispose() { }

    public HtmlResult LookupHtmlResult(string searchString, string? langCode = null) => HtmlResult.Empty;
    public TextResult LookupTextResult(string searchString, string? langCode = null) => TextResult.Empty;
    public LiteLemmaEntity Lookup(string searchString) => LiteLemmaEntity.Empty;

    /// <summary>
    /// Batch lookups return a new empty dictionary with case-insensitive keys on each call, never a
    /// shared instance.
    /// </summary>
    public IReadOnlyDictionary<string, LiteLemmaEntity> BatchLookup(IReadOnlyList<string> keys) =>
        new Dictionary<string, LiteLemmaEntity>(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<LiteLemmaEntity> LookupByRefId(string refId) => [];
    public LiteLemmaEntity LookupById(string id) => LiteLemmaEntity.Empty;
    public LiteLemmaEntity LookupByIid(long iid) => LiteLemmaEntity.Empty;

    public IReadOnlyDictionary<string, LiteLemmaEntity> BatchLookupIds(IReadOnlyList<string> ids) =>
        new Dictionary<string, LiteLemmaEntity>(StringComparer.OrdinalIgnoreCase);

    public LiteLemmaEntity LookupWithMorph(string word) => LiteLemmaEntity.Empty;
    public IReadOnlyList<LiteLemmaEntity> SampleByMaxFreqRank(int maxFreqRank, int limit) => [];
}
