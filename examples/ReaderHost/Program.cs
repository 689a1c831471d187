// The host's part of the NxReader app, for running the NLP plug-in: it builds the services as the app does,
// then runs one command a line from standard input in one scope, so in-memory state lasts through the run.
using Microsoft.Extensions.DependencyInjection;
using NextUI.Core.Services;
using NxNlp.Lexicon;
using NxReader.Core.Contracts.Plugins;
using NxReader.NlpPlugins;
using NxReader.NlpPlugins.ReadAloud;
using ReaderHost;

// The same config instance is registered for the plug-ins and also handed to ReaderCommands.
var config = new EnvironmentNlpPluginConfig();
var services = new ServiceCollection();
services.AddSingleton<INlpPluginConfig>(config);
services.AddSingleton<ITtsService>(new ConsoleTtsService());
// Only the exact value "1" selects the silent provider; any other value, or none, uses the
// TTS-backed one.
if (Environment.GetEnvironmentVariable("NXREADER_SILENT_TTS") == "1")
    services.AddSingleton<IReadAloudProvider, SilentTestReadAloudProvider>();
else
    services.AddSingleton<IReadAloudProvider, TtsReadAloudProvider>();
services.AddSingleton<ILiteralLexicon>(NoOpLiteLemmaLexicon.Instance);
services.AddNxReaderNlpPlugins();

var dataDir = Environment.GetEnvironmentVariable("NXREADER_DATA_DIR");
// The wordbook and word-learning plug-ins are registered only when a non-blank data directory is
// set; both write under that directory.
if (!string.IsNullOrWhiteSpace(dataDir))
{
    services.AddSingleton<IReaderWordbookPlugin>(new JsonWordbookPlugin(dataDir));
    services.AddSingleton<IReaderWordLearningPlugin>(new JsonWordLearningPlugin(dataDir));
}

await using var provider = services.BuildServiceProvider();
// A single scope serves the whole input, so scoped services keep their state from one command to
// the next.
await using var scope = provider.CreateAsyncScope();
var commands = new ReaderCommands(scope.ServiceProvider, config);
while (Console.ReadLine() is { } line)
{
    // Blank lines and lines whose first non-space character is # are skipped without being echoed.
    if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith('#'))
        continue;
    Console.WriteLine($"> {line.Trim()}");
    try
    {
        await commands.RunAsync(line.Trim());
    }
    catch (Exception ex)
    {
        // A failing command prints its exception type and message, and the loop goes on with the
        // next line.
        Console.WriteLine($"error: {ex.GetType().Name}: {ex.Message}");
    }
}
// Runs after standard input ends, before the scope and provider are disposed by their await using
// declarations.
commands.Dispose();

/// <summary>The plug-in's settings, read from environment variables.</summary>
internal sealed class EnvironmentNlpPluginConfig : INlpPluginConfig
{
    /// <summary>
    /// Each setting is read once when the config is built; an unset variable gives null.
    /// </summary>
    public string? AiApiKey { get; } = Environment.GetEnvironmentVariable("NXREADER_AI_API_KEY");
    public string? AiEndpoint { get; } = Environment.GetEnvironmentVariable("NXREADER_AI_ENDPOINT");
    public string? AiModel { get; } = Environment.GetEnvironmentVariable("NXREADER_AI_MODEL");
    public string? AiProviderId { get; } = Environment.GetEnvironmentVariable("NXREADER_AI_PROVIDER");
    public string? NativeLanguage { get; } = Environment.GetEnvironmentVariable("NXREADER_NATIVE_LANGUAGE");
    public string? SecondLanguage { get; } = Environment.GetEnvironmentVariable("NXREADER_SECOND_LANGUAGE");
}
