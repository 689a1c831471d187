/*
 * Exercises each NLP plug-in through its host contract. Every test builds a service provider from
 * the shared "llm" fixture, sometimes with a null or wrong API key, a replaced query factory or a
 * given read-aloud provider, then resolves the contract it needs. Chapter tests go through
 * OpenChapterAsync, which creates and triggers a workflow on a TestReaderHost. The workflow keeps
 * pushing rows and annotations after TriggerAsync returns, so those tests poll with
 * TestReaderHost.WaitUntilAsync. llm.Server.RequestCount is read before and after a step to show
 * whether that step reached the API. Being in one xUnit collection, these tests share the fixture
 * and do not run in parallel with each other.
 */
using Microsoft.Extensions.DependencyInjection;
using NextUI.Core.Services;
using NxNlp.Llm;
using NxNlp.Translation;
using NxReader.Core.Contracts;
using NxReader.Core.Contracts.Plugins;
using NxReader.Core.Models;
using NxReader.Core.Services.Translation;
using NxReader.NlpPlugins.ReadAloud;

namespace NxReader.NlpPlugins.Tests;

/// <summary>One test a job, through AddNxReaderNlpPlugins() and the stand-in LLM server.</summary>
[Collection("llm")]
public sealed class JobTests(LlmServerFixture llm)
{
    /// <summary>
    /// There are three paragraphs and the first holds two sentences, so the sentence-mode tests
    /// expect four rows. The boat sentence is the first sentence of paragraph 1, which is why its
    /// row id is "p1s0".
    /// </summary>
    private const string Chapter =
        "<html><body><p>The lamp turned over the bay. Mara watched the water.</p>" +
        "<p>A small boat drifted toward the rocks.</p><p>The sailors thanked her in the morning.</p></body></html>";

    [Fact]
    public void Start_resolves_every_plugin_and_creates_a_workflow()
    {
        // The provider and scope are disposed at the end. Concrete types are checked only where
        // the test names them; the other contracts only have to resolve.
        using var sp = llm.BuildServices();
        using var scope = sp.CreateScope();
        var s = scope.ServiceProvider;
        Assert.IsType<NlpAnnotationPlugin>(s.GetRequiredService<IReaderAnnotationPlugin>());
        Assert.IsType<NlpDictionaryPlugin>(s.GetRequiredService<IReaderDictionaryPlugin>());
        Assert.NotNull(s.GetRequiredService<IReaderWordbookPlugin>());
        Assert.NotNull(s.GetRequiredService<IReaderWordLearningPlugin>());
        Assert.IsType<NlpDigestProvider>(s.GetRequiredService<IReaderDigestProvider>());
        Assert.NotNull(s.GetRequiredService<IReadAloudService>());
        Assert.NotNull(s.GetRequiredService<IReaderReadAloudPlugin>());
        // The workflow is created but never triggered, so only its type is checked. The using
        // disposes it through IReaderTranslationWorkflow's IDisposable.
        using var workflow = s.GetRequiredService<IReaderTranslationWorkflowFactory>().Create(new TestReaderHost(Chapter, ReaderEasyReadMode.Words, "zh"));
        Assert.IsType<NlpTranslationWorkflow>(workflow);
    }

    [Fact]
    public async Task Word_annotation_streams_the_words_across_a_paragraph_break()
    {
        using var sp = llm.BuildServices();
        var plugin = sp.CreateScope().ServiceProvider.GetRequiredService<IReaderAnnotationPlugin>();
        var batches = new List<int>();
        // The line break sits between two sentences. The expected keys are the lowercased words of
        // both sentences, in reading order and without punctuation, so the break neither splits
        // nor drops a word.
        var words = await plugin.TranslateWordsStreamingAsync("The story ends here.\nNext morning came.", "en", "zh",
            (batch, done, total) => { batches.Add(batch.Count); return Task.CompletedTask; });

        // Every reply asserted in these tests has the form "[lang] source". That lets each check
        // tie a translation back to the text it came from.
        Assert.Equal(["the", "story", "ends", "here", "next", "morning", "came"], words.Keys);
        Assert.Equal("[zh] here", words["here"].Def);
        // [7] means the callback fired once, with a batch holding all seven words.
        Assert.Equal([7], batches);

        // With no API key, word translation throws a TranslationException whose Kind is
        // "ApiKeyMissing". Sentence translation without a key instead returns an empty result (see
        // the next test).
        using var noKey = llm.BuildServices(apiKey: null);
        var error = await Assert.ThrowsAsync<TranslationException>(() =>
            noKey.CreateScope().ServiceProvider.GetRequiredService<IReaderAnnotationPlugin>().TranslateWordsAsync("plain words", "en", "zh"));
        Assert.Equal("ApiKeyMissing", error.Kind);
    }

    [Fact]
    public async Task Sentence_translation_gives_one_translation_per_sentence()
    {
        using var sp = llm.BuildServices();
        // The text splits at "." and "!". Each source sentence becomes a key and its translation
        // the value.
        var result = await sp.CreateScope().ServiceProvider.GetRequiredService<IReaderAnnotationPlugin>()
            .TranslateSentencesStreamingAsync("The fox runs. The dog sleeps!", "en", "ja", (_, _, _) => Task.CompletedTask);
        Assert.Equal(new Dictionary<string, string> { ["The fox runs."] = "[ja] The fox runs.", ["The dog sleeps!"] = "[ja] The dog sleeps!" }, result);

        using var noKey = llm.BuildServices(apiKey: null);
        // Unlike TranslateWordsAsync, a missing key here gives an empty dictionary rather than an
        // exception.
        Assert.Empty(await noKey.CreateScope().ServiceProvider.GetRequiredService<IReaderAnnotationPlugin>().TranslateSentencesAsync("The fox runs.", "en", "ja"));
    }

    [Fact]
    public async Task Dictionary_lookup_asks_the_AI_once_then_serves_the_cache_and_upgrades_quick_entries()
    {
        using var sp = llm.BuildServices();
        var scope = sp.CreateScope().ServiceProvider;
        var dictionary = scope.GetRequiredService<IReaderDictionaryPlugin>();

        // The first lookup has spaces and a capital letter. The second, plain "lantern", returns
        // the same definition without raising RequestCount. So the cache key ignores surrounding
        // spaces and case, and the second lookup is served without calling the API.
        var first = await dictionary.LookupAsync(new ReaderDictionaryLookupRequest { Word = " Lantern " });
        var requests = llm.Server.RequestCount;
        var second = await dictionary.LookupAsync(new ReaderDictionaryLookupRequest { Word = "lantern" });
        Assert.StartsWith("[zh] lantern (n.)", first!.Definition);
        Assert.Equal(first.Definition, second!.Definition);
        Assert.Equal(requests, llm.Server.RequestCount);
        // A whitespace-only word gives null. So does "brwn".
        Assert.Null(await dictionary.LookupAsync(new ReaderDictionaryLookupRequest { Word = "  " }));
        Assert.Null(await dictionary.LookupAsync(new ReaderDictionaryLookupRequest { Word = "brwn" }));

        // Annotating "quick" leaves a short entry. The dictionary serves it at once with
        // NeedsUpgrade true and the bare "[zh] quick" definition.
        await scope.GetRequiredService<IReaderAnnotationPlugin>().TranslateWordsAsync("quick", "en", "zh");
        var partial = await dictionary.LookupAsync(new ReaderDictionaryLookupRequest { Word = "quick" });
        Assert.True(partial!.NeedsUpgrade);
        Assert.Equal("[zh] quick", partial.Definition);
        ReaderDictionaryLookupResult? upgraded = null;
        // Repeated lookups are polled until one comes back upgraded, with a "(n.)" definition and
        // NeedsUpgrade false, so the upgrade finishes after the partial result was returned.
        // .Result blocks inside the predicate, and the assignment keeps the last result for the
        // assertion below.
        await TestReaderHost.WaitUntilAsync(() =>
            (upgraded = dictionary.LookupAsync(new ReaderDictionaryLookupRequest { Word = "quick" }).Result)!.NeedsUpgrade == false);
        Assert.StartsWith("[zh] quick (n.)", upgraded!.Definition);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Wordbook_and_word_learning_keep_their_state(bool json)
    {
        using var sp = llm.BuildServices();
        // A fresh temporary directory per run makes the JSON store start empty.
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // In the json case each call builds a new plug-in on the same directory, so state has to
        // survive through the files, not the instance. Otherwise the registered plug-ins come from
        // the root provider.
        IReaderWordbookPlugin Wordbook() => json ? new JsonWordbookPlugin(dir) : sp.GetRequiredService<IReaderWordbookPlugin>();
        IReaderWordLearningPlugin Learning() => json ? new JsonWordLearningPlugin(dir) : sp.GetRequiredService<IReaderWordLearningPlugin>();

        // The word is saved as " Lantern", found as "lantern" and removed as "LANTERN", so words
        // are trimmed and compared without case.
        await Wordbook().SaveWordAsync(" Lantern", "book");
        Assert.True(await Wordbook().IsWordSavedAsync("lantern"));
        await Wordbook().RemoveWordAsync("LANTERN");
        Assert.False(await Wordbook().IsWordSavedAsync("lantern"));

        // After eleven marks the rank reads K8. One "fail" lowers it to K7 and a "PASS" given for
        // "Lamp" restores K8, so the answer and the ref id are also matched without case.
        for (var i = 0; i < 10; i++)
            await Learning().MarkAsync("lamp", "green", "book");
        Assert.Equal("K8", (await Learning().MarkAsync("lamp", "green", "book")).Krank);
        Assert.Equal("K7", (await Learning().AnswerAsync("lamp", "fail", "green", "book")).Krank);
        Assert.Equal("K8", (await Learning().AnswerAsync("Lamp", "PASS", "green", "book")).Krank);
        // Eleven more fails from K8 end at K0, not below it.
        for (var i = 0; i < 10; i++)
            await Learning().AnswerAsync("lamp", "fail", "green", "book");
        Assert.Equal("K0", (await Learning().AnswerAsync("lamp", "fail", "green", "book")).Krank);
    }

    private async Task<TestReaderHost> OpenChapterAsync(IServiceProvider sp, ReaderEasyReadMode mode, params string[] targets)
    {
        // Each target language becomes one column of a parallel row, in the order given.
        var host = new TestReaderHost(Chapter, mode, targets);
        // The workflow is kept on the host so tests can read its progress and error through
        // host.Workflow.
        host.Workflow = sp.CreateScope().ServiceProvider.GetRequiredService<IReaderTranslationWorkflowFactory>().Create(host);
        // TriggerAsync returns before the chapter is translated, so callers still wait for the
        // rows.
        await host.Workflow.TriggerAsync();
        return host;
    }

    [Fact]
    public async Task Chapter_in_sentence_mode_pushes_each_sentence_translation_and_ends_done()
    {
        using var sp = llm.BuildServices();
        var host = await OpenChapterAsync(sp, ReaderEasyReadMode.Sentences, "zh");

        // SawDone is awaited together with four rows, so the assertions below see the finished
        // state.
        await TestReaderHost.WaitUntilAsync(() => host.Rows.Count == 4 && host.SawDone);
        Assert.All(host.Rows, row => Assert.Equal([$"[zh] {host.Sources[row.Key]}"], row.Value));
        // Progress counts sentences: 4 of 4.
        Assert.Equal((4, 4), (host.Workflow!.TranslatingCompleted, host.Workflow.TranslatingTotal));
    }

    [Fact]
    public async Task Chapter_in_parallel_mode_fills_every_row_in_both_languages()
    {
        using var sp = llm.BuildServices();
        // The targets include a regional code, "zh-CN", yet the expected replies are tagged
        // "[zh]". Values follow the order of the targets.
        var host = await OpenChapterAsync(sp, ReaderEasyReadMode.Parallel, "zh-CN", "ja");

        // Parallel rows can arrive with one language still null, so the wait is for every slot to
        // be filled.
        await TestReaderHost.WaitUntilAsync(() => host.Rows.Count == 4 && host.Rows.Values.All(row => row.All(t => t is not null)));
        Assert.All(host.Rows, row => Assert.Equal([$"[zh] {host.Sources[row.Key]}", $"[ja] {host.Sources[row.Key]}"], row.Value));
        // Row ids name paragraph and sentence: "p1s0" is paragraph 1, sentence 0.
        Assert.Equal("p1s0", host.Rows.Keys.Single(id => host.Sources[id].StartsWith("A small boat")));
    }

    [Fact]
    public async Task Chapter_with_assisted_reading_pushes_word_annotations_and_a_scroll_reannotates_nothing()
    {
        using var sp = llm.BuildServices();
        var host = await OpenChapterAsync(sp, ReaderEasyReadMode.Words, "zh");

        // "sailors" lies in the last paragraph, so waiting for it means all three paragraphs were
        // annotated.
        await TestReaderHost.WaitUntilAsync(() => host.AnnotatedWords().Contains("sailors"));
        Assert.Subset(host.AnnotatedWords(), new HashSet<string> { "lamp", "water", "boat", "morning" });
        var requests = llm.Server.RequestCount;
        // Scrolling to paragraph 2, which is already annotated, must send nothing. The 300 ms
        // pause gives any stray request time to show up in RequestCount.
        host.Viewport = new ViewportRange(2, 2);
        await host.Workflow!.HandleViewportChangedAsync();
        await Task.Delay(300);
        Assert.Equal(requests, llm.Server.RequestCount);

        // SentencesWithWords uses the word-overlay transport (assisted reading with reading mode
        // 2). Its annotation JSON must therefore carry wordOverlay true and a non-empty words
        // object.
        var overlay = await OpenChapterAsync(sp, ReaderEasyReadMode.SentencesWithWords, "zh");
        await TestReaderHost.WaitUntilAsync(() => overlay.Annotations.Any(a => a.GetProperty("wordOverlay").GetBoolean() && a.GetProperty("words").EnumerateObject().Any()));
    }

    [Fact]
    public async Task Retranslate_sends_the_chapter_to_the_API_again()
    {
        using var sp = llm.BuildServices();
        var host = await OpenChapterAsync(sp, ReaderEasyReadMode.Sentences, "zh");
        await TestReaderHost.WaitUntilAsync(() => host.Rows.Count == 4);
        var requests = llm.Server.RequestCount;

        // The rows are already complete, yet RequestCount rises after retranslating, so the
        // earlier translations are not served again.
        await host.Workflow!.RetranslateChapterAsync();
        await TestReaderHost.WaitUntilAsync(() => host.Rows.Count == 4 && llm.Server.RequestCount > requests);
    }

    [Fact]
    public async Task Easy_read_returns_the_words_of_the_text()
    {
        using var sp = llm.BuildServices();
        using var workflow = sp.CreateScope().ServiceProvider.GetRequiredService<IReaderTranslationWorkflowFactory>()
            .Create(new TestReaderHost("", ReaderEasyReadMode.None, "zh"));
        // The object the factory creates also implements IReaderEasyReadPlugin. Here it runs with
        // an empty chapter and mode None, and is never triggered.
        var result = await ((IReaderEasyReadPlugin)workflow).TranslateAsync(new ReaderEasyReadRequest { Text = "The sailors walked home." });
        Assert.Equal(["the", "sailors", "walked", "home"], result.Words.Keys);
        Assert.Equal("[zh] sailors", result.Words["sailors"].Def);
    }

    [Fact]
    public async Task Deterministic_mode_marks_each_sentence_with_its_language_and_calls_no_API()
    {
        using var sp = llm.BuildServices();
        var host = new TestReaderHost(Chapter, ReaderEasyReadMode.Parallel, "zh", "ja");
        // DeterministicTranslationEnabled produces the "[lang] source" rows without any API call.
        // The two zero poll delays keep paragraph snapshot polling from slowing the test.
        var options = new NlpTranslationWorkflowOptions { DeterministicTranslationEnabled = true, ParagraphSnapshotPollDelays = [TimeSpan.Zero, TimeSpan.Zero] };
        var requests = llm.Server.RequestCount;
        using var workflow = new NlpTranslationWorkflow(host, sp.CreateScope().ServiceProvider.GetRequiredService<IReaderAnnotationPlugin>(),
            sp.GetRequiredService<TranslationCoordinator>(), sp.GetRequiredService<INlpPluginConfig>(), options);

        // No wait follows: in this mode all four rows are already pushed when TriggerAsync
        // returns.
        await workflow.TriggerAsync();
        Assert.Equal(4, host.Rows.Count);
        Assert.All(host.Rows, row => Assert.Equal([$"[zh] {host.Sources[row.Key]}", $"[ja] {host.Sources[row.Key]}"], row.Value));
        Assert.Equal(requests, llm.Server.RequestCount);
    }

    [Fact]
    public async Task Digest_is_read_from_the_reply()
    {
        using var sp = llm.BuildServices();
        var text = "The lighthouse stood on a rock. Every night the lighthouse lamp turned. Mara kept the lamp for years.";
        // The API key and endpoint come in the request itself, not from the registered
        // configuration.
        var digest = await sp.CreateScope().ServiceProvider.GetRequiredService<IReaderDigestProvider>().GenerateAsync(new ReaderDigestGenerateRequest
        {
            BookId = "book", ChapterIndex = 3, ChapterText = text, PrimaryLanguage = "en", SecondaryLanguage = "zh",
            ApiKey = LlmServerFixture.ApiKey, Endpoint = llm.Server.Endpoint,
        });

        // The asserted summary is the first two of the three sentences.
        Assert.Equal("The lighthouse stood on a rock. Every night the lighthouse lamp turned.", digest!.SummarySource);
        Assert.Equal("[zh] " + digest.SummarySource, digest.SummaryTarget);
        Assert.Equal(["lighthouse", "lamp"], digest.KeywordsSource.Take(2));
        Assert.Equal("[zh] lighthouse", digest.KeywordsTarget[0]);
        Assert.Equal(new ReaderDigestQa("What does the chapter say about lighthouse?", "The lighthouse stood on a rock."), digest.QaListSource[0]);
        Assert.Equal(digest.QaListSource.Count, digest.QaListTarget.Count);
        // The id begins with the book id and chapter index joined by underscores: "book_3_".
        Assert.StartsWith("book_3_", digest.Id);
    }

    [Theory]
    [InlineData("```json\n{\"summary\":{\"source\":\"S\",\"target\":\"T\"},\"keywords_source\":[\"k\",\"\"],\"qa_target\":[{\"q\":\"Q\",\"a\":\"A\"},{\"a\":\"no question\"}]}\n```")]
    [InlineData("  ")]
    public async Task Digest_reads_a_fenced_reply_and_refuses_an_empty_one(string reply)
    {
        // FixedReplyFactory is registered through the "before" callback and returns this reply for
        // any prompt, whatever key or options are given, so the request can omit the key.
        using var sp = llm.BuildServices(before: services => services.AddSingleton<ILlmQueryFactory>(new FixedReplyFactory(reply)));
        var generate = () => sp.CreateScope().ServiceProvider.GetRequiredService<IReaderDigestProvider>()
            .GenerateAsync(new ReaderDigestGenerateRequest { ChapterText = "Text." });
        // A whitespace-only reply makes GenerateAsync throw InvalidOperationException rather than
        // return an empty digest.
        if (string.IsNullOrWhiteSpace(reply))
        {
            await Assert.ThrowsAsync<InvalidOperationException>(generate);
            return;
        }
        var digest = await generate();
        Assert.Equal(("S", "T"), (digest!.SummarySource, digest.SummaryTarget));
        // The reply is wrapped in a ```json fence, and it still parses. The empty keyword is
        // dropped, leaving ["k"].
        Assert.Equal(["k"], digest.KeywordsSource);
        // keywords_target is missing from the reply, so the target keywords are empty.
        Assert.Empty(digest.KeywordsTarget);
        // The QA item without a "q" is dropped; only the complete pair survives.
        Assert.Equal([new ReaderDigestQa("Q", "A")], digest.QaListTarget);
    }

    private sealed class FixedReplyFactory(string reply) : ILlmQueryFactory, ILlmQuery
    {
        /// <summary>
        /// Create ignores all its arguments and returns this same object, so every query gets the
        /// fixed reply.
        /// </summary>
        public ILlmQuery Create(string apiName, string? apiKey, LLmQueryOptions options) => this;
        public Task<string?> QueryAsync(string prompt, string? systemPrompt, CancellationToken ct = default) => Task.FromResult<string?>(reply);
    }

    [Fact]
    public async Task Read_aloud_highlights_every_sentence_in_turn_then_ends_and_pauses_and_resumes()
    {
        var spoken = new StringWriter();
        // Spoken text goes to a synchronized writer, so sentences written from another thread can
        // be read safely through spoken.ToString().
        using var sp = llm.BuildServices(readAloud: new TtsReadAloudProvider(new ConsoleTtsService(TextWriter.Synchronized(spoken), 20)));
        var plugin = sp.CreateScope().ServiceProvider.GetRequiredService<IReaderReadAloudPlugin>();
        var highlights = new List<int>();
        var ended = 0;
        plugin.OnHighlightChanged += highlights.Add;
        plugin.OnPlaybackEnded += () => ended++;

        // Pausing right after start and waiting 300 ms must leave the second, Chinese sentence
        // unspoken. So pause holds playback before the next sentence.
        await plugin.StartAsync([new(0, "The lamp turned slowly over the water."), new(1, "灯塔在海湾边上。"), new(2, "Mara climbed the stairs.")]);
        await plugin.PauseAsync();
        Assert.True(plugin.IsPaused);
        await Task.Delay(300);
        Assert.DoesNotContain("灯塔", spoken.ToString());
        await plugin.ResumeAsync();
        Assert.True(plugin.IsPlaying);
        await TestReaderHost.WaitUntilAsync(() => ended == 1);

        Assert.Equal([0, 1, 2], highlights.Distinct());
        // After resume all three sentences are highlighted in order. The Chinese one is spoken as
        // zh-CN, detected from its script, at speed 0.
        Assert.Contains("[tts zh-CN speed=0] 灯塔在海湾边上。", spoken.ToString());
        Assert.False(plugin.IsPlaying);

        // A provider that fails on every sentence must still end playback: OnPlaybackEnded fires
        // once and IsPlaying goes false.
        using var failingSp = llm.BuildServices(readAloud: new FailingReadAloudProvider());
        var failing = failingSp.CreateScope().ServiceProvider.GetRequiredService<IReaderReadAloudPlugin>();
        var failedEnded = 0;
        failing.OnPlaybackEnded += () => failedEnded++;
        await failing.StartAsync([new(0, "The lamp turned slowly over the water.")]);
        await TestReaderHost.WaitUntilAsync(() => failedEnded == 1);
        Assert.False(failing.IsPlaying);
    }

    /// <summary>A speech device that fails on every sentence.</summary>
    private sealed class FailingReadAloudProvider : IReadAloudProvider
    {
        /// <summary>
        /// IsSpeaking is always false and Stop does nothing; only SpeakAsync's failure matters
        /// here.
        /// </summary>
        public bool IsSpeaking => false;
        public Task SpeakAsync(string text, string? language, int speed, CancellationToken ct = default) =>
            Task.FromException(new IOException("audio device lost"));
        public void Stop() { }
    }

    [Fact]
    public async Task Silent_test_provider_ends_at_once_on_stop()
    {
        // The long sentence keeps SpeakAsync running until Stop. The 2-second WaitAsync shows that
        // Stop completes the pending call promptly.
        using var silent = new SilentTestReadAloudProvider();
        var speaking = silent.SpeakAsync("A sentence that would take thirty seconds.", "en-US", 0);
        Assert.True(silent.IsSpeaking);
        silent.Stop();
        await speaking.WaitAsync(TimeSpan.FromSeconds(2));
        Assert.False(silent.IsSpeaking);
    }

    [Fact]
    public async Task A_wrong_key_ends_in_the_workflow_error_message()
    {
        // A key the server refuses surfaces as this fixed TranslationError message, and no row is
        // pushed.
        using var sp = llm.BuildServices(apiKey: "wrong-key");
        var host = await OpenChapterAsync(sp, ReaderEasyReadMode.Sentences, "zh");
        await TestReaderHost.WaitUntilAsync(() => host.Workflow!.TranslationError is not null);
        Assert.Equal("API Key invalid, please check settings", host.Workflow!.TranslationError);
        Assert.Empty(host.Rows);
    }
}
