// Stand-in for NxNlp: a free-form LLM query, answered by the chat API the options name.
namespace NxNlp.Llm;

public sealed class LlmApiOptions
{
    public string? ApiName { get; init; }
    public string? ApiKey { get; init; }
    public string? Endpoint { get; init; }
    public string? Model { get; init; }
}

public sealed class LLmQueryOptions(string name)
{
    public string Name { get; } = name;
    public string? SystemPrompt { get; init; }
    public LlmApiOptions ApiOptions { get; init; } = new();
}

public interface ILlmQuery
{
    /// <summary>Returns the reply text; <paramref name="systemPrompt"/> overrides the options' one when given.</summary>
    Task<string?> QueryAsync(string prompt, string? systemPrompt, CancellationToken ct = default);
}

public interface ILlmQueryFactory
{
    ILlmQuery Create(string apiName, string? apiKey, LLmQueryOptions options);
}

public sealed class LlmQueryFactory(HttpClient http) : ILlmQueryFactory
{
    public ILlmQuery Create(string apiName, string? apiKey, LLmQueryOptions options) =>
        new LlmQuery(http, apiKey ?? options.ApiOptions.ApiKey, options);

    private sealed class LlmQuery(HttpClient http, string? apiKey, LLmQueryOptions options) : ILlmQuery
    {
        public async Task<string?> QueryAsync(string prompt, string? systemPrompt, CancellationToken ct = default) =>
            await ChatCompletion.SendAsync(
                http, options.ApiOptions.Endpoint, apiKey, options.ApiOptions.Model, systemPrompt ?? options.SystemPrompt, prompt, ct);
    }
}
