/*
 * Supplies test scaffolding for the NLP plugin jobs. A collection fixture starts a
 * ChatCompletionServer on a free loopback port and builds a service provider whose config points
 * at that server. A fake IReaderTranslationHost serves one HTML chapter and records the
 * annotations, translated rows and source sentences the workflow pushes back. Tests build
 * services, create a host, set its Workflow so that SawDone can be recorded, then poll the
 * captured state with WaitUntilAsync.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using LlmServer;
using Microsoft.Extensions.DependencyInjection;
using NextUI.Core.Services;
using NxNlp.Lexicon;
using NxReader.Core.Contracts.Plugins;
using NxReader.Core.Models;
using NxReader.Core.Services.Translation;
using NxReader.NlpPlugins;
using NxReader.NlpPlugins.ReadAloud;

namespace NxReader.NlpPlugins.Tests;

/// <summary>The stand-in LLM server on a free loopback port, shared by the job tests.</summary>
public sealed class LlmServerFixture : IDisposable
{
    public const string ApiKey = "test-key";

    public LlmServerFixture()
    {
        // Binding port 0 lets the OS pick a free port. The probe is stopped so the server can bind
        // that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Server = ChatCompletionServer.Start(port, ApiKey);
    }

    public ChatCompletionServer Server { get; }

    /// <summary>The services as the host joins them: its config, read-aloud provider and lexicon, then AddNxReaderNlpPlugins().</summary>
    public ServiceProvider BuildServices(string? apiKey = ApiKey, Action<IServiceCollection>? before = null, IReadAloudProvider? readAloud = null)
    {
        var services = new ServiceCollection();
        // A null apiKey gives a config with no key, while the endpoint always comes from the
        // running server.
        services.AddSingleton<INlpPluginConfig>(new TestConfig(apiKey, Server.Endpoint));
        // The default read-aloud provider writes its console speech to TextWriter.Null, so nothing
        // is printed.
        services.AddSingleton(readAloud ?? new TtsReadAloudProvider(new ConsoleTtsService(TextWriter.Null, 1)));
        services.AddSingleton<ILiteralLexicon>(NoOpLiteLemmaLexicon.Instance);
        // The callback runs after the defaults above and before AddNxReaderNlpPlugins, so a test
        // can add registrations at that point.
        before?.Invoke(services);
        services.AddNxReaderNlpPlugins();
        return services.BuildServiceProvider();
    }

    public void Dispose() => Server.Dispose();

    private sealed record TestConfig(string? AiApiKey, string? AiEndpoint) : INlpPluginConfig
    {
        public string? AiModel => "test-model";
        public string? AiProviderId => "openai";
        public string? NativeLanguage => "zh";
        public string? SecondLanguage => "en";
    }
}

/// <summary>
/// Every test class marked with the "llm" collection shares one LlmServerFixture, and with it one
/// server.
/// </summary>
[CollectionDefinition("llm")]
public sealed class LlmCollection : ICollectionFixture<LlmServerFixture>;

/// <summary>A reader view that serves one chapter and records what the workflow pushes.</summary>
public sealed class TestReaderHost(string html, ReaderEasyReadMode mode, params string[] targets) : IReaderTranslationHost
{
    public ConcurrentQueue<JsonElement> Annotations { get; } = new();
    public ConcurrentDictionary<string, string[]> Rows { get; } = new();
    public ConcurrentDictionary<string, string> Sources { get; } = new();
    public IReaderTranslationWorkflow? Workflow { get; set; }
    public bool SawDone { get; private set; }
    /// <summary>
    /// ReadViewportRangeJsonAsync reports this range, which starts at paragraphs 0 to 1.
    /// </summary>
    public ViewportRange Viewport { get; set; } = new(0, 1);

    public ReaderEasyReadMode EasyReadMode => mode;
    public string ReaderBookId => "book";
    public int CurrentChapterIndex => 1;
    public string SourceLanguage { get; set; } = "en";
    public string TargetLanguage => targets[0];
    public ReaderChapterContent? Content { get; } = new() { HtmlContent = html };

    /// <summary>
    /// The non-greedy regex is re-run on every access and takes only attribute-free paragraphs on
    /// one line, so "&lt;p&gt;A&lt;/p&gt;&lt;p&gt;B&lt;/p&gt;" gives ["A","B"].
    /// </summary>
    public List<string> Paragraphs => Regex.Matches(html, "<p>(.*?)</p>").Select(m => m.Groups[1].Value).ToList();

    public IReadOnlyList<string> ResolveTargetLanguages() => targets;

    public Task<string?> ReadViewportRangeJsonAsync() =>
        Task.FromResult<string?>($"{{\"topParaIdx\":{Viewport.TopParaIdx},\"bottomParaIdx\":{Viewport.BottomParaIdx}}}");

    public Task<string?> ReadParagraphTextsJsonAsync() =>
        Task.FromResult<string?>(JsonSerializer.Serialize(Paragraphs.Select((text, index) => new { index, text })));

    public Task SetParallelTranslationSessionAsync(int sessionVersion) => Task.CompletedTask;

    public Task RequestRefreshAsync()
    {
        // The |= keeps SawDone true once any refresh has seen TranslationDone. SawDone stays false
        // if Workflow was never set.
        SawDone |= Workflow?.TranslationDone == true;
        return Task.CompletedTask;
    }

    public Task PushAnnotationResultAsync(string json)
    {
        // Clone gives an element that does not depend on the parsed document.
        Annotations.Enqueue(JsonDocument.Parse(json).RootElement.Clone());
        return Task.CompletedTask;
    }

    public Task ResetChapterTranslationsAsync()
    {
        // Only Rows are cleared, so Sources keeps the sentences from earlier pushes.
        Rows.Clear();
        return Task.CompletedTask;
    }

    public Task PushContentViewSentencesAsync(Dictionary<string, string[]> translations, IReadOnlyDictionary<string, string> sourceSentences) =>
        PushParallelSentencesAsync(translations, 0, 0, sourceSentences, null);

    public Task PushParallelSentencesAsync(
        Dictionary<string, string[]> translations, int ready, int total, IReadOnlyDictionary<string, string> sourceSentences, int? sessionVersion)
    {
        foreach (var (id, row) in translations)
        {
            Rows[id] = row;
            // Each id in translations must also be in sourceSentences, or the indexer throws.
            Sources[id] = sourceSentences[id];
        }
        return Task.CompletedTask;
    }

    public HashSet<string> AnnotatedWords() =>
        Annotations.SelectMany(a => a.GetProperty("words").EnumerateObject().Select(w => w.Name)).ToHashSet();

    public static async Task WaitUntilAsync(Func<bool> condition, int timeoutMs = 20000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            // The check fails only once the condition is still false after the deadline, with
            // polls every 50 ms.
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for the workflow");
            await Task.Delay(50);
        }
    }
}
