// Stand-in for the LLM service (an OpenAI-style chat API). Every reply is computed from the request:
// sentence translations come back marked with the target language, word requests get entries built from
// each word, and the digest request gets the JSON it asks for, built from the chapter text.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LlmServer;

public sealed partial class ChatCompletionServer : IDisposable
{
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "that", "this", "with", "from", "have", "were", "their", "there", "they", "then", "than", "when", "what",
        "which", "into", "been", "will", "would", "could", "should", "about", "your", "over", "some", "them", "only",
    };

    private readonly HttpListener _listener = new();
    private readonly string? _apiKey;
    private int _requestCount;

    private ChatCompletionServer(int port, string? apiKey)
    {
        _apiKey = apiKey;
        Endpoint = $"http://127.0.0.1:{port}/v1";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    /// <summary>The base address a client puts before <c>/chat/completions</c>.</summary>
    public string Endpoint { get; }

    /// <summary>Chat requests answered so far.</summary>
    public int RequestCount => Volatile.Read(ref _requestCount);

    /// <summary>Starts serving on 127.0.0.1:<paramref name="port"/>; with a key, any other Bearer key gets 401.</summary>
    public static ChatCompletionServer Start(int port, string? apiKey = null)
    {
        var server = new ChatCompletionServer(port, apiKey);
        server._listener.Start();
        _ = server.ServeAsync();
        return server;
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var (status, body) = (200, "");
        try
        {
            if (context.Request.HttpMethod != "POST" || context.Request.Url?.AbsolutePath.TrimEnd('/') != "/v1/chat/completions")
                (status, body) = (404, Error("Unknown path.", "not_found"));
            else if (_apiKey is not null && context.Request.Headers["Authorization"] != $"Bearer {_apiKey}")
                (status, body) = (401, Error("Incorrect API key provided.", "invalid_api_key"));
            else
                (status, body) = Complete(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
        }
        catch (Exception ex)
        {
            (status, body) = (400, Error(ex.Message, "invalid_request"));
        }

        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    /// <summary>
    /// Fields such as stream, temperature and max_tokens are ignored: stream:true still gets one
    /// JSON body instead of server-sent events.
    /// </summary>
    private (int, string) Complete(string requestJson)
    {
        using var request = JsonDocument.Parse(requestJson);
        var root = request.RootElement;
        var messages = root.GetProperty("messages").EnumerateArray().ToList();
        string Content(string role) => string.Join("\n", messages
            .Where(m => m.GetProperty("role").GetString() == role)
            .Select(m => m.GetProperty("content").GetString()));
        var system = Content("system");
        var user = Content("user");
        var target = Match(TargetLanguageRegex(), system) ?? "zh";

        string content;
        if (system.Contains("structured digest", StringComparison.Ordinal))
            content = Digest(system, user);
        else if (system.Contains("dictionary entry", StringComparison.Ordinal))
            content = Words(JsonSerializer.Deserialize<string[]>(user) ?? [], target, system.Contains("brief reading", StringComparison.Ordinal));
        else if (system.Contains("Translate each sentence", StringComparison.Ordinal))
            content = JsonSerializer.Serialize((JsonSerializer.Deserialize<string[]>(user) ?? []).Select(s => $"[{target}] {s}"));
        else
            return (400, Error("This stand-in answers translation, word and digest requests only.", "unsupported_request"));

        Interlocked.Increment(ref _requestCount);
        var model = root.TryGetProperty("model", out var m) ? m.GetString() : "stand-in";
        return (200, JsonSerializer.Serialize(new
        {
            id = $"chatcmpl-{Guid.NewGuid():N}",
            @object = "chat.completion",
            created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            model,
            choices = new[] { new { index = 0, message = new { role = "assistant", content }, finish_reason = "stop" } },
            usage = new { prompt_tokens = (system.Length + user.Length) / 4, completion_tokens = content.Length / 4, total_tokens = (system.Length + user.Length + content.Length) / 4 },
        }));
    }

    /// <summary>An entry per word; a word with no vowel is taken as unknown and left out.</summary>
    private static string Words(IEnumerable<string> words, string target, bool detailed) =>
        JsonSerializer.Serialize(words
            .Where(word => word.Any(c => "aeiouyAEIOUY".Contains(c)))
            .Select(word => new
            {
                word,
                headword = word.ToLowerInvariant(),
                phonetic = $"/{word.ToLowerInvariant()}/",
                definition = detailed
                    ? $"[{target}] {word} ({PartOfSpeech(word)}); 2. [{target}] {word}, as used in reading"
                    : $"[{target}] {word}",
                firstDefinition = $"[{target}] {word}",
                frequencyRank = word.Length * 500,
                isProperNoun = char.IsUpper(word[0]),
            }));

    private static string PartOfSpeech(string word) =>
        word.EndsWith("ly", StringComparison.OrdinalIgnoreCase) ? "adv." :
        word.EndsWith("ing", StringComparison.OrdinalIgnoreCase) || word.EndsWith("ed", StringComparison.OrdinalIgnoreCase) ? "v." : "n.";

    private static string Digest(string system, string user)
    {
        var target = Match(SummaryTargetRegex(), system) ?? "zh";
        var separator = user.IndexOf("\n\n", StringComparison.Ordinal);
        var text = separator >= 0 ? user[(separator + 2)..] : user;
        var sentences = SentenceEndRegex().Split(text.Trim()).Where(s => s.Length > 0).ToList();
        var summary = string.Join(" ", sentences.Take(2));
        var keywords = WordRegex().Matches(text)
            .Select(match => match.Value.ToLowerInvariant())
            .Where(word => word.Length >= 4 && !StopWords.Contains(word))
            .GroupBy(word => word)
            .OrderByDescending(group => group.Count())
            .Take(5)
            .Select(group => group.Key)
            .ToList();
        var qa = keywords.Take(3)
            .Select(keyword => (
                q: $"What does the chapter say about {keyword}?",
                a: sentences.First(s => s.Contains(keyword, StringComparison.OrdinalIgnoreCase))))
            .ToList();

        return JsonSerializer.Serialize(new
        {
            summary = new { source = summary, target = $"[{target}] {summary}" },
            keywords_source = keywords,
            keywords_target = keywords.Select(k => $"[{target}] {k}"),
            qa_source = qa.Select(p => new { p.q, p.a }),
            qa_target = qa.Select(p => new { q = $"[{target}] {p.q}", a = $"[{target}] {p.a}" }),
        });
    }

    private static string? Match(Regex regex, string text)
    {
        var match = regex.Match(text);
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    private static string Error(string message, string code) =>
        JsonSerializer.Serialize(new { error = new { message, type = "invalid_request_error", code } });

    [GeneratedRegex(@"Target language: (\S+)")]
    private static partial Regex TargetLanguageRegex();

    [GeneratedRegex(@"summary\.target: 2-3 sentences in (.+)")]
    private static partial Regex SummaryTargetRegex();

    [GeneratedRegex(@"(?<=[.!?])\s+|\s*\n\s*")]
    private static partial Regex SentenceEndRegex();

    [GeneratedRegex(@"\p{L}+")]
    private static partial Regex WordRegex();
}
