/*
 * Tests the rules under the jobs directly, without the LLM server. TranslationScheduler and
 * WordAnnotationScheduler run on recording executors that log each call's paragraphs and token.
 * These executors can hold a call on a gate task, which shows the ordering of lanes, cancellation
 * by a newer viewport and stopping after a failure. The rest are table checks of small rules:
 * ViewportPriorityGrouper lanes, snapshot validation and signatures, row merging, trigger-gate
 * leases, the sentence request gate, script-based language detection, model defaults and the
 * keychain outside macOS.
 */
using System.Collections.Concurrent;
using NxNlp.Translation;
using NxReader.Core.Models;
using NxReader.Core.Services.Translation;
using LanguageDetector = NxReader.NlpPlugins.ReadAloud.LanguageDetector;
using NxReader.NlpPlugins.Services.Translation;

namespace NxReader.NlpPlugins.Tests;

/// <summary>The rules the jobs rest on.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// Builds one sentence per paragraph: paragraph p, sentence 0, so paragraph and sentence counts
    /// match.
    /// </summary>
    private static List<SentenceInfo> Sentences(int paragraphs) =>
        Enumerable.Range(0, paragraphs).Select(p => new SentenceInfo(p, 0, $"Sentence {p}.")).ToList();

    /// <summary>Records each call; a call waits for its release when one is asked for.</summary>
    private sealed class RecordingExecutor(Func<int, Task>? gate = null) : ITranslationExecutor
    {
        /// <summary>
        /// Each call logs its paragraph indices and its token, so tests can later check whether an
        /// older call was cancelled.
        /// </summary>
        public ConcurrentQueue<(int[] Paragraphs, CancellationToken Token)> Calls { get; } = new();

        public async Task TranslateAsync(List<SentenceInfo> sentences, Func<SentenceInfo, string, Task> onSentenceReady, CancellationToken ct)
        {
            Calls.Enqueue((sentences.Select(s => s.ParagraphIndex).ToArray(), ct));
            // The gate gets the call's 1-based number, counted right after the enqueue.
            // WaitAsync(ct) makes a held call end with cancellation once its token is cancelled,
            // even if the gate task never completes.
            await (gate?.Invoke(Calls.Count) ?? Task.CompletedTask).WaitAsync(ct);
            foreach (var sentence in sentences)
                await onSentenceReady(sentence, $"[t] {sentence.Text}");
        }
    }

    /// <summary>
    /// Lanes 0 and 1 get (1, 0) and lane 2 gets (0, 0). With these settings the tests see lane 2
    /// take no work: only 14 of 40 paragraphs are submitted below.
    /// </summary>
    private static TranslationScheduler Scheduler(ITranslationExecutor executor) => new(executor, new TranslationSchedulerOptions
    {
        Lanes = new Dictionary<int, TranslationSchedulerLaneOptions> { [0] = new(1, 0), [1] = new(1, 0), [2] = new(0, 0) },
    });

    [Fact]
    public async Task Scheduler_runs_the_visible_lane_first_then_the_nearby_one()
    {
        var executor = new RecordingExecutor();
        var scheduler = Scheduler(executor);
        var ready = new ConcurrentBag<string>();
        scheduler.OnSentenceReady = (sentence, translation) => { ready.Add(translation); return Task.CompletedTask; };
        scheduler.Initialize(Sentences(40));

        // For viewport 20–21 of 40, lane 0 is [20, 21]. Lane 1 is the six paragraphs on each side,
        // 14–19 and 22–27, sent as one call after lane 0.
        await scheduler.OnViewportChangedAsync(new ViewportRange(20, 21), 40);
        await TestReaderHost.WaitUntilAsync(() => executor.Calls.Count == 2 && scheduler.RunningCount == 0);

        var calls = executor.Calls.Select(c => c.Paragraphs).ToList();
        Assert.Equal([20, 21], calls[0]);
        Assert.Equal(Enumerable.Range(14, 6).Concat(Enumerable.Range(22, 6)), calls[1]);
        // 2 visible plus 12 nearby gives 14 submitted, and all 14 complete.
        Assert.Equal((14, 14), (scheduler.TotalSubmitted, scheduler.TotalCompleted));
        Assert.Contains("[t] Sentence 20.", ready);

        // 20,000 sentences in one paragraph, reported from four threads at once. The equal totals
        // show that completions counted concurrently are not lost.
        var fromWorkers = Scheduler(new WorkerThreadExecutor());
        var reported = 0;
        fromWorkers.OnSentenceReady = (_, _) => { Interlocked.Increment(ref reported); return Task.CompletedTask; };
        fromWorkers.Initialize(Enumerable.Range(0, 20000).Select(i => new SentenceInfo(0, i, $"Sentence {i}.")).ToList());
        await fromWorkers.OnViewportChangedAsync(new ViewportRange(0, 0), 1);
        await TestReaderHost.WaitUntilAsync(() => fromWorkers.RunningCount == 0);
        Assert.Equal((20000, 20000), (fromWorkers.TotalCompleted, reported));
    }

    /// <summary>Reports the sentences from several worker threads at once.</summary>
    private sealed class WorkerThreadExecutor : ITranslationExecutor
    {
        /// <summary>
        /// Chunk(Count / 4) splits the 20,000 sentences into four parts of 5,000, each on its own
        /// long-running task.
        /// </summary>
        public Task TranslateAsync(List<SentenceInfo> sentences, Func<SentenceInfo, string, Task> onSentenceReady, CancellationToken ct) =>
            Task.WhenAll(sentences.Chunk(sentences.Count / 4).Select(part => Task.Factory.StartNew(() =>
            {
                foreach (var sentence in part)
                    onSentenceReady(sentence, sentence.Text).GetAwaiter().GetResult();
            }, TaskCreationOptions.LongRunning)));
    }

    [Fact]
    public async Task Scheduler_cancels_older_work_for_a_newer_viewport_and_stops_a_failed_generation()
    {
        var never = new TaskCompletionSource();
        // The first call never completes. The second viewport must cancel its token and start
        // paragraph 30 next; a third call follows for the nearby lane.
        var executor = new RecordingExecutor(call => call == 1 ? never.Task : Task.CompletedTask);
        var scheduler = Scheduler(executor);
        scheduler.Initialize(Sentences(40));
        await scheduler.OnViewportChangedAsync(new ViewportRange(0, 0), 40);
        await scheduler.OnViewportChangedAsync(new ViewportRange(30, 30), 40);
        await TestReaderHost.WaitUntilAsync(() => executor.Calls.Count == 3);
        Assert.True(executor.Calls.First().Token.IsCancellationRequested);
        Assert.Equal([30], executor.Calls.ElementAt(1).Paragraphs);

        // Every call fails with RateLimited. OnError gets exactly one error, and after 200 ms
        // there is still a single call, so a failed generation schedules no further lanes.
        var failing = new RecordingExecutor(_ => Task.FromException(new TranslationException("RateLimited", "slow down")));
        var failed = Scheduler(failing);
        var errors = new List<Exception>();
        failed.OnError = errors.Add;
        failed.Initialize(Sentences(40));
        await failed.OnViewportChangedAsync(new ViewportRange(0, 0), 40);
        await TestReaderHost.WaitUntilAsync(() => errors.Count == 1);
        await Task.Delay(200);
        Assert.Single(failing.Calls);
    }

    /// <summary>
    /// Lane 0 is the viewport, capped at five paragraphs. Lane 1 is up to six paragraphs on either
    /// side, and lane 2 is everything else. For 10–11, paragraphs 4 and 17 are lane 1 while 3 and
    /// 18 are lane 2. Viewport 0–29 keeps only 0–4 in lane 0, so 5 falls in lane 1. The range
    /// −5..99 still places 29 in lane 2. The group sizes always add up to 30.
    /// </summary>
    [Theory]
    [InlineData(10, 11, 10, 0)]
    [InlineData(10, 11, 11, 0)]
    [InlineData(10, 11, 4, 1)]
    [InlineData(10, 11, 17, 1)]
    [InlineData(10, 11, 3, 2)]
    [InlineData(10, 11, 18, 2)]
    [InlineData(0, 29, 4, 0)]
    [InlineData(0, 29, 5, 1)]
    [InlineData(-5, 99, 29, 2)]
    public void Grouper_puts_each_paragraph_in_its_lane(int top, int bottom, int paragraph, int lane)
    {
        var groups = ViewportPriorityGrouper.Group(Sentences(30), new ViewportRange(top, bottom), 30);
        Assert.Contains(groups[lane], s => s.ParagraphIndex == paragraph);
        Assert.Equal(30, groups.Values.Sum(g => g.Count));
    }

    [Fact]
    public void Snapshot_validator_accepts_the_chapter_paragraphs_only_and_signs_them_stably()
    {
        // The HTML has a heading, a &nbsp;, a space before the period and curly quotes.
        const string html = "<h1>Title</h1><p>The lamp&nbsp;turned .</p><p>\u201cHello,\u201d she said.</p>";
        List<ParagraphData> Snapshot(params string[] texts) => texts.Select((text, index) => new ParagraphData { Index = index, Text = text }).ToList();

        // The snapshot "The lamp turned." with straight quotes is accepted. So the comparison
        // decodes entities, collapses spaces before punctuation and treats curly and straight
        // quotes alike. Order matters, a foreign paragraph fails and a blank snapshot fails.
        Assert.True(ParagraphSnapshotValidator.IsCompatibleWithHtml(Snapshot("Title", "The lamp turned.", "\"Hello,\" she said."), html));
        Assert.False(ParagraphSnapshotValidator.IsCompatibleWithHtml(Snapshot("The lamp turned.", "Title"), html));
        Assert.False(ParagraphSnapshotValidator.IsCompatibleWithHtml(Snapshot("Another chapter."), html));
        Assert.False(ParagraphSnapshotValidator.IsCompatibleWithHtml(Snapshot("  "), html));

        // Doubled spaces and empty paragraphs do not change the signature, but an extra paragraph
        // does.
        Assert.Equal(
            ParagraphSnapshotValidator.CreateStabilitySignature(Snapshot("The  lamp", "", "turned")),
            ParagraphSnapshotValidator.CreateStabilitySignature(Snapshot("The lamp", "turned")));
        Assert.NotEqual(
            ParagraphSnapshotValidator.CreateStabilitySignature(Snapshot("The lamp", "turned")),
            ParagraphSnapshotValidator.CreateStabilitySignature(Snapshot("The lamp", "turned", "over")));
        // A snapshot with only blank text signs as "empty".
        Assert.Equal("empty", ParagraphSnapshotValidator.CreateStabilitySignature(Snapshot(" ")));
    }

    [Fact]
    public void Row_merge_keeps_the_languages_already_there()
    {
        // Merge builds a row of the given width with the value at the given slot. The checks on
        // row show that merging into an existing row leaves that array untouched.
        var row = MultiTargetTranslationRow.Merge(null, 2, 1, "ja");
        var merged = MultiTargetTranslationRow.Merge(row, 2, 0, "zh");
        Assert.Equal(["zh", "ja"], merged);
        Assert.Equal((null, "ja"), (row[0], row[1]));
        // When the width changes to 3, the result has "zh" at slot 0 and null at slot 1: the
        // earlier "ja" is not carried into the wider row.
        var widened = MultiTargetTranslationRow.Merge(merged, 3, 0, "zh");
        Assert.Equal(("zh", 3, null), (widened[0], widened.Length, widened[1]));
    }

    /// <summary>
    /// Each batch reports one word, "w" plus its first paragraph index, after run finishes. Batches
    /// logs each batch's paragraph indices.
    /// </summary>
    private sealed class RecordingAnnotator(Func<IReadOnlyList<ParagraphData>, CancellationToken, Task> run) : IWordAnnotationExecutor
    {
        public ConcurrentQueue<int[]> Batches { get; } = new();

        public async Task AnnotateAsync(IReadOnlyList<ParagraphData> paragraphs, Func<Dictionary<string, AnnotationWordResult>, int, int, Task> onBatchReady, CancellationToken ct)
        {
            Batches.Enqueue(paragraphs.Select(p => p.Index).ToArray());
            await run(paragraphs, ct);
            await onBatchReady(new() { [$"w{paragraphs[0].Index}"] = new AnnotationWordResult() }, paragraphs.Count, paragraphs.Count);
        }
    }

    [Fact]
    public async Task Word_annotation_batches_each_lane_and_a_scroll_schedules_only_what_is_not_annotated()
    {
        // Forty paragraphs with viewport 0–1: the batch sizes 2, 6, 24 and 8 are the visible lane,
        // the six below it, then the rest in a batch of 24 and its remaining 8.
        var paragraphs = Enumerable.Range(0, 40).Select(i => new ParagraphData { Index = i, Text = $"Paragraph {i}." }).ToList();
        var full = new RecordingAnnotator((_, _) => Task.CompletedTask);
        var scheduler = new WordAnnotationScheduler(full);
        scheduler.Initialize(paragraphs);
        await scheduler.OnViewportChangedAsync(new ViewportRange(0, 1), 40);
        await TestReaderHost.WaitUntilAsync(() => full.Batches.Count == 4);
        Assert.Equal([2, 6, 24, 8], full.Batches.Select(b => b.Length));
        await scheduler.OnViewportChangedAsync(new ViewportRange(30, 31), 40);
        // Every paragraph is already annotated, so scrolling to 30–31 adds no batch. The assertion
        // runs immediately, with no wait.
        Assert.Equal(4, full.Batches.Count);

        RecordingAnnotator blocking = null!;
        // The lambda refers to blocking itself, hence the null! first. The third batch waits until
        // its token is cancelled.
        blocking = new RecordingAnnotator((_, ct) => blocking.Batches.Count == 3 ? Task.Delay(Timeout.Infinite, ct) : Task.CompletedTask);
        var interrupted = new WordAnnotationScheduler(blocking);
        interrupted.Initialize(paragraphs);
        await interrupted.OnViewportChangedAsync(new ViewportRange(0, 1), 40);
        await TestReaderHost.WaitUntilAsync(() => blocking.Batches.Count == 3);
        // The new viewport cancels the held batch, and the next batch starts with the visible
        // paragraphs [30, 31].
        await interrupted.OnViewportChangedAsync(new ViewportRange(30, 31), 40);
        Assert.Equal([30, 31], blocking.Batches.ElementAt(3));
        await TestReaderHost.WaitUntilAsync(() => blocking.Batches.Count == 6);
        // None of the batches after the third includes paragraphs 0–7, which were annotated before
        // the interruption.
        Assert.DoesNotContain(blocking.Batches.Skip(3).SelectMany(b => b), i => i < 8);
    }

    [Fact]
    public void Trigger_gate_keeps_only_the_newest_uncancelled_lease()
    {
        // Begin cancels the previous lease's token and makes its version stale.
        var gate = new TranslationTriggerGate();
        var first = gate.Begin();
        var second = gate.Begin();
        Assert.True(first.Token.IsCancellationRequested);
        Assert.False(gate.IsCurrent(first.Version));
        // Dispatch needs both the current version and an uncancelled token.
        Assert.True(gate.AllowsDispatch(second.Version, second.Token));
        Assert.False(gate.AllowsDispatch(second.Version, new CancellationToken(true)));
        // CancelCurrent leaves no current lease.
        gate.CancelCurrent();
        Assert.False(gate.IsCurrent(second.Version));
    }

    /// <summary>
    /// Reading mode 2 starts on a chapter trigger in the content view, with no snapshot needed.
    /// Mode 3 also needs a non-empty paragraph snapshot. Mode 1, a null trigger or being outside
    /// the content view gives false.
    /// </summary>
    [Theory]
    [InlineData(true, 2, 1, null, true)]
    [InlineData(false, 2, 1, null, false)]
    [InlineData(true, 2, null, null, false)]
    [InlineData(true, 3, 1, "[{\"index\":0,\"text\":\"a\"}]", true)]
    [InlineData(true, 3, 1, null, false)]
    [InlineData(true, 1, 1, "[]", false)]
    public void Sentence_translation_starts_only_for_a_chapter_trigger_in_a_sentence_mode(
        bool contentView, int readingMode, int? trigger, string? snapshot, bool expected) =>
        Assert.Equal(expected, SentenceTranslationRequestGate.ShouldStartSentenceTranslation(contentView, readingMode, trigger, snapshot));

    /// <summary>
    /// Kana makes the text Japanese even next to kanji, while Han characters alone give zh-CN.
    /// Arabic gives "ar" with no region. Latin or blank text returns the given fallback.
    /// </summary>
    [Theory]
    [InlineData("東京でひらがなを", "ja-JP")]
    [InlineData("안녕하세요", "ko-KR")]
    [InlineData("灯塔在海湾边上", "zh-CN")]
    [InlineData("مرحبا بك", "ar")]
    [InlineData("Привет, мир", "ru-RU")]
    [InlineData("Hello, world", "fr-FR")]
    [InlineData(" ", "fr-FR")]
    public void Language_detector_tells_the_script_or_falls_back(string text, string expected) =>
        Assert.Equal(expected, LanguageDetector.DetectLanguage(text, "fr-FR"));

    /// <summary>
    /// Only "OpenAI" has a default model here; another name or a blank name gives null.
    /// </summary>
    [Theory]
    [InlineData("OpenAI", "gpt-4o-mini")]
    [InlineData("other", null)]
    [InlineData(" ", null)]
    public void Model_defaults_are_per_provider(string provider, string? model) =>
        Assert.Equal(model, NlpTranslationModelDefaults.GetProviderDefaultModel(provider));

    [Fact]
    public void Keychain_is_unavailable_off_macOS()
    {
        // The test checks nothing on macOS. Elsewhere, the keychain reports itself unavailable,
        // reads null and refuses to save.
        if (OperatingSystem.IsMacOS())
            return;
        Assert.False(KeychainApiKeyProvider.IsAvailable());
        Assert.Null(KeychainApiKeyProvider.GetApiKey());
        Assert.False(KeychainApiKeyProvider.SetApiKey("key"));
    }
}
