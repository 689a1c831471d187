// Stand-in for NxNlp: the offline lexicon contracts, as the word look-up and NoOpLiteLemmaLexicon use them.
namespace NxNlp.Lexicon;

/// <summary>An offline lexicon from one language into another.</summary>
public interface ILiteralLexicon
{
    string FromLangTag { get; }
    string ToLangTag { get; }
    TextResult LookupTextResult(string searchString, string? langCode = null);
}

public interface ILiteLemmaLexicon : ILiteralLexicon;

public sealed record TextResult(string Text)
{
    public static TextResult Empty { get; } = new(string.Empty);
    public bool IsEmpty => string.IsNullOrWhiteSpace(Text);
}

public sealed class HtmlResult
{
    public static HtmlResult Empty { get; } = new();
}

public sealed class LiteLemmaEntity
{
    public static LiteLemmaEntity Empty { get; } = new();
}
