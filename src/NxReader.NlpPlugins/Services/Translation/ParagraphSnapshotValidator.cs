/*
 * Checks whether a captured list of paragraph texts matches a piece of HTML, and builds a short
 * signature for telling whether paragraph snapshots have stopped changing. Both paths normalize
 * text the same way: non-breaking spaces and curly quotes become plain ones, line endings become
 * \n, and spaces around punctuation and brackets are removed. The compatibility check then reduces
 * the HTML to plain text and compares with all whitespace stripped, so spacing and line-break
 * differences between the two sources do not matter.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace NxReader.NlpPlugins.Services.Translation;

public record ParagraphData
{
    public int Index { get; init; }
    public string Text { get; init; } = "";
}

public static partial class ParagraphSnapshotValidator
{
    /// <summary>
    /// Only the first 12 non-blank paragraphs are matched, bounding the work on long chapters.
    /// </summary>
    private const int MaxParagraphsToInspect = 12;

    public static bool IsCompatibleWithHtml(IReadOnlyList<ParagraphData> paragraphs, string? htmlContent)
    {
        if (paragraphs == null || paragraphs.Count == 0)
            return false;

        if (string.IsNullOrWhiteSpace(htmlContent))
            return false;

        var plainText = NormalizeText(HtmlToPlainText(htmlContent));
        if (string.IsNullOrWhiteSpace(plainText))
            return false;

        var compactPlainText = CompactText(plainText);
        if (string.IsNullOrWhiteSpace(compactPlainText))
            return false;

        // searchFrom moves past each match, so paragraphs must appear in the HTML in the same
        // order without overlap: with compact text "ABCD", "AB" then "CD" match at 0 and 2, but
        // "CD" then "AB" fails because "AB" is not found from index 4.
        var searchFrom = 0;
        var checkedCount = 0;

        foreach (var paragraph in paragraphs)
        {
            var normalized = NormalizeText(paragraph.Text);
            if (string.IsNullOrWhiteSpace(normalized))
                continue;

            var compactParagraph = CompactText(normalized);
            if (string.IsNullOrWhiteSpace(compactParagraph))
                continue;

            checkedCount++;

            var matchIndex = compactPlainText.IndexOf(compactParagraph, searchFrom, StringComparison.Ordinal);
            if (matchIndex < 0)
                return false;

            searchFrom = matchIndex + compactParagraph.Length;

            if (checkedCount >= MaxParagraphsToInspect)
                break;
        }

        // If every paragraph was blank, checkedCount stays 0 and the result is false.
        return checkedCount > 0;
    }

    public static string CreateStabilitySignature(IReadOnlyList<ParagraphData>? paragraphs)
    {
        // The signature is the count of non-blank paragraphs, then the first four and last four
        // normalized texts, joined by "||"; six paragraphs give
        // "6||p1||p2||p3||p4||p3||p4||p5||p6", since head and tail overlap below eight. Empty or
        // all-blank input gives "empty".
        if (paragraphs == null || paragraphs.Count == 0)
            return "empty";

        var normalized = paragraphs
            .Select(p => NormalizeText(p.Text))
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .ToList();

        if (normalized.Count == 0)
            return "empty";

        var head = normalized.Take(4);
        var tail = normalized.Skip(Math.Max(0, normalized.Count - 4));

        return string.Join(
            "||",
            new[] { normalized.Count.ToString() }
                .Concat(head)
                .Concat(tail));
    }

    private static string HtmlToPlainText(string htmlContent)
    {
        // Breaks and block closing tags become newlines before other tags become spaces, so text
        // from adjacent blocks is not joined; entities are decoded last, so a decoded "<" is not
        // stripped as a tag.
        var text = BreakTagRegex().Replace(htmlContent, "\n");
        text = BlockClosingTagRegex().Replace(text, "\n");
        text = AnyTagRegex().Replace(text, " ");
        return WebUtility.HtmlDecode(text);
    }

    private static string NormalizeText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        var normalized = text
            .Replace('\u00A0', ' ')
            .Replace('“', '"')
            .Replace('”', '"')
            .Replace('‘', '\'')
            .Replace('’', '\'')
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');

        // Inline whitespace runs collapse first; MultiWhitespaceRegex below then folds newlines
        // too, so the result is a single line.
        normalized = InlineWhitespaceRegex().Replace(normalized, " ");
        // These steps turn "Hello , world ( aside )" into "Hello, world (aside)" and 'end. "Next'
        // into 'end."Next'.
        normalized = SpaceBeforePunctuationRegex().Replace(normalized, "$1");
        normalized = SpaceBeforeCloserRegex().Replace(normalized, "$1");
        normalized = SpaceAfterOpenerRegex().Replace(normalized, "$1");
        normalized = PunctuationQuoteSpacingRegex().Replace(normalized, "$1$2");
        normalized = MultiWhitespaceRegex().Replace(normalized, " ");

        return normalized.Trim();
    }

    /// <summary>
    /// With all whitespace removed, compared strings can differ only in non-space characters.
    /// </summary>
    private static string CompactText(string text) => AnyWhitespaceRegex().Replace(text, string.Empty);

    [GeneratedRegex(@"<br\s*/?>", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex BreakTagRegex();

    [GeneratedRegex(@"</(h[1-6]|p|div|li|blockquote|figcaption|header|footer|section|article|tr|td|th)>", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex BlockClosingTagRegex();

    [GeneratedRegex(@"<[^>]+>", RegexOptions.Compiled)]
    private static partial Regex AnyTagRegex();

    [GeneratedRegex(@"[^\S\n]+", RegexOptions.Compiled)]
    private static partial Regex InlineWhitespaceRegex();

    [GeneratedRegex(@"\s+([.!?,;:。！？，；：])", RegexOptions.Compiled)]
    private static partial Regex SpaceBeforePunctuationRegex();

    [GeneratedRegex(@"\s+([)\]\}）】》〉」』])", RegexOptions.Compiled)]
    private static partial Regex SpaceBeforeCloserRegex();

    [GeneratedRegex(@"([(\[\{（【《〈「『])\s+", RegexOptions.Compiled)]
    private static partial Regex SpaceAfterOpenerRegex();

    [GeneratedRegex(@"([.!?,;:。！？，；：])\s+(['""])", RegexOptions.Compiled)]
    private static partial Regex PunctuationQuoteSpacingRegex();

    [GeneratedRegex(@"\s+", RegexOptions.Compiled)]
    private static partial Regex MultiWhitespaceRegex();

    [GeneratedRegex(@"\s+", RegexOptions.Compiled)]
    private static partial Regex AnyWhitespaceRegex();
}
