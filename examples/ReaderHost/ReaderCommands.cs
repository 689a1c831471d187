// The host's part: one method per plug-in job, each printing what the plug-in returns.
using Microsoft.Extensions.DependencyInjection;
using NxReader.Core.Contracts;
using NxReader.Core.Contracts.Plugins;
using NxReader.Core.Models;
using NxReader.Core.Services.Translation;
using NxReader.NlpPlugins;

namespace ReaderHost;

/// <summary>
/// Turns one console line into a call on a plug-in taken from the service provider and prints the
/// result. It keeps at most one chapter open: the chapter command replaces the host and workflow
/// fields together, and scroll, retranslate and overlay work on them.
/// </summary>
internal sealed class ReaderCommands : IDisposable
{
    /// <summary>
    /// Passed as the book id by the save, mark, answer and digest commands, so all of them write to
    /// the same book.
    /// </summary>
    private const string BookId = "reader-host";
    private readonly IServiceProvider _services;
    private readonly INlpPluginConfig _config;
    private readonly IReaderReadAloudPlugin _readAloud;
    /// <summary>
    /// Set by ChapterAsync together with _workflow. Every use of _host! comes after a call to
    /// ChapterWorkflow, which throws when no chapter is open, so that message appears before any
    /// null dereference.
    /// </summary>
    private ConsoleReaderHost? _host;
    private IReaderTranslationWorkflow? _workflow;

    public ReaderCommands(IServiceProvider services, INlpPluginConfig config)
    {
        _services = services;
        _config = config;
        // Resolved once here, so the two handlers below are attached once and print whatever the
        // plug-in raises during later read commands.
        _readAloud = services.GetRequiredService<IReaderReadAloudPlugin>();
        _readAloud.OnHighlightChanged += index => Console.WriteLine($"[read aloud] highlight sentence {index}");
        _readAloud.OnPlaybackEnded += () => Console.WriteLine("[read aloud] ended");
    }

    /// <summary>
    /// Read from the config on each use. A missing second language falls back to en and a missing
    /// native language to zh, so the annotation and digest calls always get a language pair.
    /// </summary>
    private string Source => _config.SecondLanguage ?? "en";
    private string Target => _config.NativeLanguage ?? "zh";

    /// <summary>
    /// The command is the text before the first space, and rest is everything after it, trimmed.
    /// args splits rest on spaces and drops empty pieces, so "scroll 3  9" gives args 3 and 9.
    /// Commands that read args[1] need two words or indexing throws, and int.Parse throws on a
    /// non-number.
    /// </summary>
    public async Task RunAsync(string line)
    {
        var space = line.IndexOf(' ');
        var command = space < 0 ? line : line[..space];
        var rest = space < 0 ? "" : line[(space + 1)..].Trim();
        var args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (command)
        {
            case "words": await WordsAsync(rest); break;
            case "sentences": await SentencesAsync(rest); break;
            case "lookup": await LookupAsync(rest); break;
            case "save": await Get<IReaderWordbookPlugin>().SaveWordAsync(rest, BookId); Console.WriteLine($"saved {rest}"); break;
            case "saved": Console.WriteLine($"{rest} saved: {await Get<IReaderWordbookPlugin>().IsWordSavedAsync(rest)}"); break;
            case "remove": await Get<IReaderWordbookPlugin>().RemoveWordAsync(rest); Console.WriteLine($"removed {rest}"); break;
            case "mark": Print(await Get<IReaderWordLearningPlugin>().MarkAsync(rest, "green", BookId)); break;
            case "answer": Print(await Get<IReaderWordLearningPlugin>().AnswerAsync(args[0], args[1], "green", BookId)); break;
            // An optional third word lists the target languages, split on commas (en,fr gives two
            // targets); without it only Target is used.
            case "chapter": await ChapterAsync(args[0], args[1], args.Length > 2 ? args[2].Split(',') : [Target]); break;
            case "scroll": await ScrollAsync(int.Parse(args[0]), int.Parse(args[1])); break;
            // ChapterWorkflow() runs before _host! is read, so with no chapter open this throws
            // the open-a-chapter message. Both this command and overlay return only after the host
            // goes idle.
            case "retranslate": await ChapterWorkflow().RetranslateChapterAsync(); await _host!.WaitUntilIdleAsync(); break;
            case "overlay": await ChapterWorkflow().TriggerAssistedReadingOverlayAsync(new(_host!.ShownSentences)); await _host.WaitUntilIdleAsync(); break;
            case "easyread": await EasyReadAsync(rest); break;
            case "digest": await DigestAsync(rest); break;
            // Sentences are split on '|', trimmed and numbered from 0 in the order given: "Hi. |
            // Bye." gives (0, Hi.) and (1, Bye.).
            case "read": await _readAloud.StartAsync(rest.Split('|').Select((text, i) => new TtsSentence(i, text.Trim())).ToList()); break;
            case "pause": await _readAloud.PauseAsync(); Console.WriteLine($"paused: {_readAloud.IsPaused}"); break;
            case "resume": await _readAloud.ResumeAsync(); Console.WriteLine($"playing: {_readAloud.IsPlaying}"); break;
            case "stop": await _readAloud.StopAsync(); Console.WriteLine($"playing: {_readAloud.IsPlaying}"); break;
            case "speed": _readAloud.SetSpeed(int.Parse(rest)); Console.WriteLine($"speed {rest}"); break;
            case "speak": await _readAloud.SpeakTextAsync(rest); Console.WriteLine("spoken"); break;
            // Seconds are parsed with the invariant culture, so 0.5 needs a dot whatever the
            // machine's locale.
            case "wait": await Task.Delay(TimeSpan.FromSeconds(double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture))); break;
            default: Console.WriteLine($"unknown command '{command}'; see README.md"); break;
        }
    }

    /// <summary>
    /// Only the current chapter workflow is disposed here; the host is not.
    /// </summary>
    public void Dispose() => _workflow?.Dispose();

    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    private async Task WordsAsync(string text)
    {
        // The callback prints each batch's words with the done and total counts the plug-in
        // reports. It returns a completed task, so it adds no waiting of its own.
        var result = await Get<IReaderAnnotationPlugin>().TranslateWordsStreamingAsync(text, Source, Target, (batch, done, total) =>
        {
            Console.WriteLine($"batch {done}/{total}: {string.Join(", ", batch.Keys)}");
            return Task.CompletedTask;
        });
        foreach (var (word, entry) in result)
            Console.WriteLine($"{word} {entry.Phonetic}: {entry.Def} (rank {entry.FreqRank})");
        Console.WriteLine($"{result.Count} words");
    }

    private async Task SentencesAsync(string text)
    {
        var result = await Get<IReaderAnnotationPlugin>().TranslateSentencesStreamingAsync(text, Source, Target, (batch, ready, total) =>
        {
            Console.WriteLine($"batch {ready}/{total}");
            return Task.CompletedTask;
        });
        foreach (var (source, translation) in result)
            Console.WriteLine($"{source} => {translation}");
        Console.WriteLine($"{result.Count} sentences");
    }

    private async Task LookupAsync(string word)
    {
        var entry = await Get<IReaderDictionaryPlugin>().LookupAsync(new ReaderDictionaryLookupRequest { Word = word });
        Console.WriteLine(entry is null
            ? "no entry"
            : $"{entry.Headword} {entry.Phonetic}: {entry.Definition} (first: {entry.FirstDefinition}; ref {entry.ReferenceId}; rank {entry.FrequencyRank}; proper noun {entry.IsProperNoun}; needs upgrade {entry.NeedsUpgrade})");
    }

    private static void Print(ReaderWordProgressResult progress) => Console.WriteLine($"{progress.ReferenceId}: {progress.Krank}");

    private async Task ChapterAsync(string file, string mode, IReadOnlyList<string> targets)
    {
        // The old workflow is disposed and cleared first. If the mode is unknown or the file
        // cannot be read, no chapter stays open, and later chapter commands throw the
        // open-a-chapter message.
        _workflow?.Dispose();
        _workflow = null;
        var readingMode = mode switch
        {
            "words" => ReaderEasyReadMode.Words,
            "sentences" => ReaderEasyReadMode.Sentences,
            "parallel" => ReaderEasyReadMode.Parallel,
            "sentences+words" => ReaderEasyReadMode.SentencesWithWords,
            "parallel+words" => ReaderEasyReadMode.ParallelWithWords,
            _ => throw new ArgumentException($"unknown mode '{mode}': words, sentences, parallel, sentences+words or parallel+words"),
        };
        // The host is built from the whole file text and is given the workflow created on it
        // before TriggerAsync runs, so each refers to the other.
        _host = new ConsoleReaderHost(await File.ReadAllTextAsync(file), readingMode, Source, targets);
        _workflow = Get<IReaderTranslationWorkflowFactory>().Create(_host);
        _host.Workflow = _workflow;
        await _workflow.TriggerAsync();
        // The command returns only once the host reports idle after the first trigger.
        await _host.WaitUntilIdleAsync();
    }

    private IReaderTranslationWorkflow ChapterWorkflow() =>
        _workflow ?? throw new InvalidOperationException("open a chapter first: chapter FILE MODE [LANGS]");

    private async Task ScrollAsync(int top, int bottom)
    {
        var workflow = ChapterWorkflow();
        _host!.Viewport = new ViewportRange(top, bottom);
        await workflow.HandleViewportChangedAsync();
        await _host.WaitUntilIdleAsync();
    }

    private async Task EasyReadAsync(string text)
    {
        // Builds a throwaway workflow on an empty host with mode None and only Target, apart from
        // any open chapter; using disposes it when the method ends. The cast below throws
        // InvalidCastException if the workflow lacks IReaderEasyReadPlugin.
        using var workflow = Get<IReaderTranslationWorkflowFactory>().Create(new ConsoleReaderHost("", ReaderEasyReadMode.None, Source, [Target]));
        var result = await ((IReaderEasyReadPlugin)workflow).TranslateAsync(new ReaderEasyReadRequest { Text = text });
        foreach (var (word, entry) in result.Words)
            Console.WriteLine($"{word}: {entry.Def}");
        Console.WriteLine($"{result.Words.Count} words, source language {result.SourceLang}");
    }

    private async Task DigestAsync(string file)
    {
        var text = await File.ReadAllTextAsync(file);
        // Only files ending in .html, in any letter case, are reduced to their paragraphs joined
        // by newlines; any other file is sent as read.
        if (file.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
            text = string.Join("\n", ConsoleReaderHost.Paragraphs(text));
        var digest = await Get<IReaderDigestProvider>().GenerateAsync(new ReaderDigestGenerateRequest
        {
            BookId = BookId,
            ChapterText = text,
            PrimaryLanguage = Source,
            SecondaryLanguage = Target,
            ApiKey = _config.AiApiKey,
            Endpoint = _config.AiEndpoint,
            Model = _config.AiModel,
        });
        if (digest is null)
            return;
        Console.WriteLine($"summary ({digest.PrimaryLanguage}): {digest.SummarySource}");
        Console.WriteLine($"summary ({digest.SecondaryLanguage}): {digest.SummaryTarget}");
        Console.WriteLine($"keywords: {string.Join(", ", digest.KeywordsSource)} / {string.Join(", ", digest.KeywordsTarget)}");
        foreach (var qa in digest.QaListSource.Concat(digest.QaListTarget))
            Console.WriteLine($"Q: {qa.Question} A: {qa.Answer}");
    }
}
