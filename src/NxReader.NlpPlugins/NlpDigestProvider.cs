/*
 * Builds a two-language chapter digest by asking a language model for JSON and turning its reply
 * into a ReaderDigest. GenerateAsync writes a system prompt naming the primary and secondary
 * languages, shortens the chapter text, queries a model built by the injected factory, and passes
 * the raw reply to ParseResponse. ParseResponse strips a surrounding code fence and parses the
 * JSON. It reads the summary pair directly and the keyword and Q&A lists through the two array
 * helpers. GetAsync looks nothing up.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using NxNlp.Article;
using NxNlp.Llm;
using NxReader.Core.Contracts;
using NxReader.Core.Models;

namespace NxReader.NlpPlugins;

public sealed class NlpDigestProvider : IReaderDigestProvider
{
    private readonly ILlmQueryFactory _llmQueryFactory;

    public NlpDigestProvider(ILlmQueryFactory llmQueryFactory)
    {
        _llmQueryFactory = llmQueryFactory;
    }

    /// <summary>
    /// Returns null for every book and chapter, because this class holds no digests; a digest
    /// exists only as the return value of GenerateAsync.
    /// </summary>
    public Task<ReaderDigest?> GetAsync(string bookId, int chapterIndex, CancellationToken ct = default)
    {
        return Task.FromResult<ReaderDigest?>(null);
    }

    public async Task<ReaderDigest?> GenerateAsync(ReaderDigestGenerateRequest request, CancellationToken ct = default)
    {
        var sourceLang = request.PrimaryLanguage;
        var secondaryLang = request.SecondaryLanguage;

        // The property names in this JSON template must match the ones ParseResponse reads
        // (summary.source, summary.target, keywords_source, keywords_target, qa_source,
        // qa_target), so renaming one side means renaming the other.
        var systemPrompt = "You are a reading assistant. Given chapter text, generate a structured digest.\n" +
            "Return ONLY valid JSON (no markdown fences) with this exact format:\n" +
            "{\"summary\":{\"source\":\"2-3 sentence summary in " + sourceLang + "\",\"target\":\"2-3 sentence summary in " + secondaryLang + "\"},\"keywords_source\":[\"keyword1\",\"keyword2\"],\"keywords_target\":[\"keyword1\",\"keyword2\"],\"qa_source\":[{\"q\":\"question\",\"a\":\"answer\"}],\"qa_target\":[{\"q\":\"question\",\"a\":\"answer\"}]}\n" +
            "Rules:\n" +
            "- summary.source: 2-3 sentences in " + sourceLang + "\n" +
            "- summary.target: 2-3 sentences in " + secondaryLang + "\n" +
            "- keywords_source: 5-10 keywords in " + sourceLang + "\n" +
            "- keywords_target: 5-10 keywords in " + secondaryLang + "\n" +
            "- qa_source: 3-5 Q&A pairs in " + sourceLang + "\n" +
            "- qa_target: 3-5 Q&A pairs in " + secondaryLang;

        var text = request.ChapterText;
        // Only the first 8000 characters are sent, so a 9000-character chapter loses its last 1000
        // characters.
        const int maxChars = 8000;
        if (text.Length > maxChars)
            text = text[..maxChars];

        var userPrompt = $"Generate a digest for the following chapter text:\n\n{text}";

        // The key, endpoint and model come from the request on every call, so each generation can
        // target a different deployment.
        var options = new LLmQueryOptions("digest")
        {
            SystemPrompt = systemPrompt,
            ApiOptions = new LlmApiOptions
            {
                ApiName = "openai",
                ApiKey = request.ApiKey,
                Endpoint = request.Endpoint,
                Model = request.Model,
            },
        };

        var llm = _llmQueryFactory.Create("openai", request.ApiKey, options);
        var response = await llm.QueryAsync(userPrompt, null, ct);
        // An empty or whitespace reply fails here, before JSON parsing.
        if (string.IsNullOrWhiteSpace(response))
            throw new InvalidOperationException("LLM returned an empty response for digest generation.");

        return ParseResponse(response, request);
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private static ReaderDigest ParseResponse(string json, ReaderDigestGenerateRequest request)
    {
        // Strip markdown code fences if present (common with some models)
        json = json.Trim();
        // A reply such as "```json\n{...}\n```" loses its first line up to the newline and its
        // trailing backticks, which leaves "{...}".
        if (json.StartsWith("```", StringComparison.Ordinal))
        {
            var firstNewline = json.IndexOf('\n');
            if (firstNewline >= 0) json = json[(firstNewline + 1)..];
            if (json.EndsWith("```", StringComparison.Ordinal)) json = json[..^3];
            json = json.Trim();
        }

        // A reply that is still not valid JSON throws here, and the exception propagates out of
        // GenerateAsync.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;

        // A missing summary object, a missing field or a JSON null each become an empty string.
        // The summary object is looked up separately for each field.
        var summarySource = root.TryGetProperty("summary", out var summaryObj) && summaryObj.TryGetProperty("source", out var ss) ? ss.GetString() ?? "" : "";
        var summaryTarget = root.TryGetProperty("summary", out var summaryObj2) && summaryObj2.TryGetProperty("target", out var st) ? st.GetString() ?? "" : "";

        var keywordsSource = ParseStringArray(root, "keywords_source");
        var keywordsTarget = ParseStringArray(root, "keywords_target");

        var qaSource = ParseQaArray(root, "qa_source");
        var qaTarget = ParseQaArray(root, "qa_target");

        // The id joins the book id, the chapter index and the current Unix seconds. For example,
        // book "b1" and chapter 3 give "b1_3_" followed by the seconds, so two runs within the
        // same second share an id.
        return new ReaderDigest(
            Id: $"{request.BookId}_{request.ChapterIndex}_{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}",
            PrimaryLanguage: request.PrimaryLanguage,
            SecondaryLanguage: request.SecondaryLanguage,
            SummarySource: summarySource,
            SummaryTarget: summaryTarget,
            KeywordsSource: keywordsSource,
            KeywordsTarget: keywordsTarget,
            QaListSource: qaSource,
            QaListTarget: qaTarget,
            UpdatedAt: DateTimeOffset.UtcNow);
    }

    private static List<string> ParseStringArray(JsonElement root, string propertyName)
    {
        // A missing property or a non-array value yields an empty list instead of an error.
        if (!root.TryGetProperty(propertyName, out var arr) || arr.ValueKind != JsonValueKind.Array)
            return [];
        var list = new List<string>();
        foreach (var el in arr.EnumerateArray())
        {
            var val = el.GetString();
            // Null and blank entries are dropped, so ["a"," ","b"] becomes [a, b].
            if (!string.IsNullOrWhiteSpace(val))
                list.Add(val);
        }
        return list;
    }

    private static List<ReaderDigestQa> ParseQaArray(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var arr) || arr.ValueKind != JsonValueKind.Array)
            return [];
        var list = new List<ReaderDigestQa>();
        foreach (var el in arr.EnumerateArray())
        {
            var q = el.TryGetProperty("q", out var qEl) ? qEl.GetString() ?? "" : "";
            var a = el.TryGetProperty("a", out var aEl) ? aEl.GetString() ?? "" : "";
            // Pairs with a blank question are skipped, while a missing answer is kept as an empty
            // string.
            if (!string.IsNullOrWhiteSpace(q))
                list.Add(new ReaderDigestQa(q, a));
        }
        return list;
    }
}
