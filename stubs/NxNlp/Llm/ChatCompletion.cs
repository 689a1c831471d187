// Stand-in for NxNlp: one OpenAI-style chat call, shared by every AI request of this library.
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace NxNlp.Llm;

internal static class ChatCompletion
{
    private const string DefaultEndpoint = "https://api.openai.com/v1";
    private const string DefaultModel = "gpt-4o-mini";

    /// <summary>Sends <c>POST {endpoint}/chat/completions</c> and returns the reply's text.</summary>
    public static async Task<string> SendAsync(
        HttpClient http, string? endpoint, string? apiKey, string? model, string? systemPrompt, string userPrompt, CancellationToken ct)
    {
        var url = (string.IsNullOrWhiteSpace(endpoint) ? DefaultEndpoint : endpoint).TrimEnd('/') + "/chat/completions";
        var messages = new List<object>();
        if (!string.IsNullOrWhiteSpace(systemPrompt))
            messages.Add(new { role = "system", content = systemPrompt });
        messages.Add(new { role = "user", content = userPrompt });

        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(new { model = string.IsNullOrWhiteSpace(model) ? DefaultModel : model, messages }),
        };
        if (!string.IsNullOrWhiteSpace(apiKey))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

        using var response = await http.SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Chat API returned {(int)response.StatusCode}: {body}", null, response.StatusCode);

        using var doc = JsonDocument.Parse(body);
        return doc.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? "";
    }

    /// <summary>Drops the markdown fence some models put around JSON.</summary>
    public static string StripFences(string reply)
    {
        reply = reply.Trim();
        if (!reply.StartsWith("```", StringComparison.Ordinal))
            return reply;
        var firstNewline = reply.IndexOf('\n');
        reply = firstNewline >= 0 ? reply[(firstNewline + 1)..] : "";
        return reply.EndsWith("```", StringComparison.Ordinal) ? reply[..^3].Trim() : reply.Trim();
    }
}
