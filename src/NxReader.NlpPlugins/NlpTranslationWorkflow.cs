/*
 * Runs translation for the chapter currently open in the reader. It produces word annotations,
 * sentence translations for reading mode 2 (pushed with PushContentViewSentencesAsync) and mode 3
 * (pushed with PushParallelSentencesAsync), and an assisted-reading word overlay. TriggerAsync
 * takes a version and token from the trigger gate, drops the previous schedulers, extracts text
 * from the chapter HTML, in mode 3 waits for a stable paragraph snapshot, and hands off to
 * HandleTranslateWordsAsync. That method translates words and then starts viewport-prioritized
 * sentence schedulers whose callbacks stream results and progress back to the host. Every such
 * callback checks CanDispatchTranslationUpdate, so work from a superseded trigger or a mode
 * switched to None stops touching the UI. HandleViewportChangedAsync re-prioritizes whichever
 * schedulers exist, and Cancel tears the shared state down.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using NxNlp.Translation;
using NxNlp.Translation.Models;
using NxReader.Core;
using NxReader.Core.Contracts;
using NxReader.Core.Contracts.Plugins;
using NxReader.Core.Models;
using NxReader.Core.Services;
using NxReader.Core.Services.Translation;
using NxReader.NlpPlugins.Services.Translation;

namespace NxReader.NlpPlugins;

public sealed class NlpTranslationWorkflow : IReaderTranslationWorkflow, IReaderEasyReadPlugin, IDisposable
{
    /// <summary>
    /// Constant flag passed to SentenceTranslationRequestGate. It also decides whether word results
    /// are pushed as an overlay before sentence streaming starts.
    /// </summary>
    private const bool UsesContentViewPath = true;
    private readonly IReaderTranslationHost _host;
    private readonly IReaderAnnotationPlugin _readerAnnotationPlugin;
    private readonly TranslationCoordinator _translationCoordinator;
    private readonly INlpPluginConfig _config;
    private readonly NlpTranslationWorkflowOptions _options;
    /// <summary>
    /// Owns cancellation of the current sentence-translation run. It is replaced each time a run
    /// starts, and cancelled, disposed and nulled by Cancel.
    /// </summary>
    private CancellationTokenSource? _translationCts;
    /// <summary>
    /// Paragraph JSON captured by TriggerAsync in mode 3. BuildSentenceInfos and the deterministic
    /// path consume it and set it to null. The word-annotation and scope resolvers read it without
    /// clearing it.
    /// </summary>
    private string? _pendingParagraphJson;
    /// <summary>
    /// At most one of this field and _multiTargetTranslationScheduler is set by the streaming start
    /// methods, because each of them nulls the other.
    /// </summary>
    private TranslationScheduler? _translationScheduler;
    private MultiTargetTranslationScheduler? _multiTargetTranslationScheduler;
    /// <summary>
    /// Live word-annotation scheduler together with the settings it was started with. It is
    /// replaced whenever a new session starts.
    /// </summary>
    private WordAnnotationSession? _wordAnnotationSession;
    /// <summary>
    /// Cloned copy of the latest sentence translations. Cancel resets it.
    /// </summary>
    private Dictionary<string, string[]>? _retainedSentenceTranslations;
    private readonly TranslationTriggerGate _translationTriggerGate = new();
    /// <summary>
    /// Max paragraph index plus one from the last sentence run. It is passed to the sentence
    /// schedulers on every viewport change.
    /// </summary>
    private int _totalParagraphs;
    /// <summary>
    /// This flag, _activeTriggerVersion and _activeTriggerSignature together suppress a repeated
    /// TriggerAsync for identical book, chapter, mode and language settings while one is still
    /// running.
    /// </summary>
    private bool _triggerInFlight;
    private int _activeTriggerVersion;
    private string? _activeTriggerSignature;

    public NlpTranslationWorkflow(
        IReaderTranslationHost host,
        IReaderAnnotationPlugin readerAnnotationPlugin,
        TranslationCoordinator translationCoordinator,
        INlpPluginConfig config,
        NlpTranslationWorkflowOptions? options = null)
    {
        _host = host;
        _readerAnnotationPlugin = readerAnnotationPlugin;
        _translationCoordinator = translationCoordinator;
        _config = config;
        _options = options ?? new NlpTranslationWorkflowOptions();
    }

    public bool IsTranslating { get; private set; }
    public bool TranslationDone { get; private set; }
    public int TranslatingCompleted { get; private set; }
    public int TranslatingTotal { get; private set; }
    public string? TranslationError { get; private set; }

    /// <summary>
    /// The error state wins over everything else, and "done" adds the fade-out class. Partial
    /// progress keeps the bar visible even when IsTranslating is false. For example, Total 5 with
    /// Completed 3 gives "visible", and no error, not done, not translating with Total 0 gives "".
    /// </summary>
    public string GetProgressVisibilityClass()
    {
        if (!string.IsNullOrEmpty(TranslationError))
            return "visible";
        if (TranslationDone) return "visible easyread-fade-out";
        if (IsTranslating || (TranslatingTotal > 0 && TranslatingCompleted < TranslatingTotal)) return "visible";
        return "";
    }

    /// <summary>
    /// Disposal cancels the trigger gate as well, and drops every scheduler and progress value.
    /// </summary>
    public void Dispose() => Cancel(clearScheduler: true, resetProgress: true);

    public async Task HandleViewportChangedAsync()
    {
        // Viewport updates matter only when sentence schedulers exist (mode 2 or higher) or when
        // the assisted-reading word session exists.
        var readingMode = ReaderModeState.GetReadingMode(_host.EasyReadMode);
        var assistedReadingEnabled = ReaderModeState.IsAssistedReadingEnabled(_host.EasyReadMode);
        if (readingMode < 2 && !assistedReadingEnabled)
            return;

        try
        {
            var json = await _host.ReadViewportRangeJsonAsync();
            if (string.IsNullOrEmpty(json))
                return;

            // Deserialized with default options, so the JSON keys must match ViewportRangeDto's
            // property names exactly.
            var vp = JsonSerializer.Deserialize<ViewportRangeDto>(json);
            if (vp is null)
                return;
            var viewport = new ViewportRange(vp.topParaIdx, vp.bottomParaIdx);
            if (readingMode >= 2)
            {
                // The multi-target scheduler is preferred. Only one of the two is ever set at a
                // time, so the else branch covers the single-target case. The scheduler
                // re-prioritizes using the paragraph count from the last sentence run.
                if (_multiTargetTranslationScheduler is not null)
                {
                    await _multiTargetTranslationScheduler.OnViewportChangedAsync(
                        viewport,
                        _totalParagraphs);
                }
                else if (_translationScheduler is not null)
                {
                    await _translationScheduler.OnViewportChangedAsync(
                        viewport,
                        _totalParagraphs);
                }
            }

            if (!assistedReadingEnabled)
                return;

            // The word session uses its own paragraph count, captured when it was created, because
            // it may come from a different paragraph source than the sentence run.
            if (_wordAnnotationSession is not null)
            {
                await _wordAnnotationSession.Scheduler.OnViewportChangedAsync(
                    viewport,
                    _wordAnnotationSession.TotalParagraphs);
            }
        }
        catch (Exception)
        {
            // Ignore viewport scheduler refresh failures.
        }
    }

    public async Task TriggerAsync()
    {
        var readingMode = ReaderModeState.GetReadingMode(_host.EasyReadMode);
        // The signature joins book id, chapter, reading mode and languages. A trigger is skipped
        // only when one with an identical signature is still in flight.
        var triggerSignature = BuildTriggerSignature(readingMode);
        if (_triggerInFlight && string.Equals(_activeTriggerSignature, triggerSignature, StringComparison.Ordinal))
        {
            Console.WriteLine(
                $"[NlpWorkflow] Skip duplicate trigger book={_host.ReaderBookId} ch={_host.CurrentChapterIndex} mode={readingMode}");
            return;
        }

        // The lease gives this trigger a version number and a token. Later steps and every
        // scheduler callback compare against them to tell whether this trigger has been
        // superseded.
        var triggerLease = _translationTriggerGate.Begin();
        var myVersion = triggerLease.Version;
        var triggerCt = triggerLease.Token;
        _triggerInFlight = true;
        _activeTriggerVersion = myVersion;
        _activeTriggerSignature = triggerSignature;
        Console.WriteLine(
            $"[NlpWorkflow] TriggerAsync start book={_host.ReaderBookId} ch={_host.CurrentChapterIndex} mode={readingMode} src={_host.SourceLanguage} tgt={_host.TargetLanguage} provider={_config.AiProviderId} hasKey={!string.IsNullOrWhiteSpace(_config.AiApiKey)}");

        // cancelTrigger is false so the lease just taken is not cancelled. The previous trigger's
        // schedulers, sentence run and progress are still cleared.
        Cancel(clearScheduler: true, resetProgress: true, cancelTrigger: false);

        try
        {
            if (_host.Content?.HtmlContent is null)
                return;

            // In mode 3 the host is given this trigger's version as the parallel session id. A
            // failure here is only logged, and translation goes on.
            if (readingMode == 3)
            {
                try
                {
                    Console.WriteLine(
                        $"[NlpWorkflow] About to set parallel session book={_host.ReaderBookId} ch={_host.CurrentChapterIndex} session={myVersion}");
                    await _host.SetParallelTranslationSessionAsync(myVersion);
                    Console.WriteLine(
                        $"[NlpWorkflow] Parallel session set book={_host.ReaderBookId} ch={_host.CurrentChapterIndex} session={myVersion}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine(
                        $"[NlpWorkflow] SetParallelTranslationSessionAsync failed book={_host.ReaderBookId} ch={_host.CurrentChapterIndex}: {ex.GetType().Name} {ex.Message}");
                }
            }

            // Block-closing tags become line breaks in the extracted text. An empty chapter stops
            // the trigger before any progress state is set.
            var text = ExtractReadableText(_host.Content.HtmlContent);
            if (string.IsNullOrWhiteSpace(text))
                return;

            IsTranslating = true;
            TranslationDone = false;
            TranslationError = null;
            await _host.RequestRefreshAsync();

            var annotationTransportMode = ReaderModeState.GetAnnotationTransportMode(_host.EasyReadMode);
            var wordOverlay = ReaderModeState.UsesWordOverlayTransport(_host.EasyReadMode);
            var assistedReadingEnabled = ReaderModeState.IsAssistedReadingEnabled(_host.EasyReadMode);

            // In mode 2 an empty result (no words, null sentences) is pushed before any
            // translation begins.
            if (readingMode == 2)
            {
                var initResult = JsonSerializer.Serialize(new
                {
                    mode = annotationTransportMode,
                    wordOverlay,
                    sourceLang = _host.SourceLanguage,
                    words = new Dictionary<string, object>(),
                    sentences = (Dictionary<string, string[]>?)null
                });
                await _host.PushAnnotationResultAsync(initResult);
            }

            if (readingMode == 3)
            {
                Console.WriteLine(
                    $"[NlpWorkflow] Waiting for stable paragraph snapshot book={_host.ReaderBookId} ch={_host.CurrentChapterIndex}");
                // The snapshot is stored in _pendingParagraphJson, where BuildSentenceInfos later
                // consumes it. Without a stable snapshot, mode 3 stops here and no translation is
                // attempted.
                _pendingParagraphJson = await WaitForStableParagraphJsonAsync(triggerCt);
                if (string.IsNullOrWhiteSpace(_pendingParagraphJson))
                {
                    Console.WriteLine(
                        $"[Parallel] No stable paragraph snapshot for ch{_host.CurrentChapterIndex}; skip translation trigger.");
                    return;
                }
                Console.WriteLine(
                    $"[NlpWorkflow] Stable paragraph snapshot ready for book={_host.ReaderBookId} ch={_host.CurrentChapterIndex}, len={_pendingParagraphJson!.Length}");
            }

            // Both awaits above can take a while, so cancellation and supersession are checked
            // again before the expensive work starts.
            if (triggerCt.IsCancellationRequested)
                return;
            if (!_translationTriggerGate.IsCurrent(myVersion))
                return;

            Console.WriteLine(
                $"[NlpWorkflow] About to translate words book={_host.ReaderBookId} ch={_host.CurrentChapterIndex} mode={readingMode}");
            var result = await HandleTranslateWordsAsync(text, myVersion, triggerCt);

            // The reader may have left easy-read mode while translation ran. In that case the
            // final result is dropped.
            if (_host.EasyReadMode == ReaderEasyReadMode.None)
                return;

            // Only assisted reading pushes the final combined result here. Sentence results in the
            // other modes have already been streamed by the scheduler callbacks.
            if (assistedReadingEnabled && !string.IsNullOrWhiteSpace(result))
                await _host.PushAnnotationResultAsync(result);
        }
        catch (OperationCanceledException)
        {
            // Ignore cancellation from viewport depth changes.
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[EasyRead] Translation trigger failed: {ex}");
            // The error is shown only when this trigger is still current, so a failure in a
            // superseded trigger can't overwrite the newer trigger's status.
            if (!triggerCt.IsCancellationRequested && _translationTriggerGate.IsCurrent(myVersion))
            {
                TranslationError = BuildTranslationErrorMessage(ex);
                IsTranslating = false;
                TranslationDone = false;
                await _host.RequestRefreshAsync();
            }
        }
        finally
        {
            // A trigger that finishes after a newer one has started leaves the flag alone, because
            // the flag now belongs to the newer trigger.
            if (_activeTriggerVersion == myVersion)
                _triggerInFlight = false;
        }
    }

    /// <summary>
    /// Rebuilds only the assisted-reading word overlay and leaves the sentence schedulers
    /// untouched. When assisted reading is off or the mode is below 2, it falls back to a full
    /// TriggerAsync. No trigger version is passed on, so its callbacks dispatch whenever easy-read
    /// mode is not None.
    /// </summary>
    public async Task TriggerAssistedReadingOverlayAsync(Dictionary<string, string[]>? retainedSentences = null)
    {
        var readingMode = ReaderModeState.GetReadingMode(_host.EasyReadMode);
        if (!ReaderModeState.IsAssistedReadingEnabled(_host.EasyReadMode) || readingMode < 2)
        {
            await TriggerAsync();
            return;
        }

        // Tracks whether the progress flags were raised, so that the finally block resets them
        // only in that case.
        var refreshNeeded = false;
        try
        {
            if (_host.Content?.HtmlContent is null)
                return;

            var text = ExtractReadableText(_host.Content.HtmlContent);
            if (string.IsNullOrWhiteSpace(text))
                return;

            TranslationError = null;
            IsTranslating = true;
            TranslationDone = false;
            refreshNeeded = true;
            await _host.RequestRefreshAsync();

            var annotationTransportMode = ReaderModeState.GetAnnotationTransportMode(_host.EasyReadMode);
            var wordOverlay = ReaderModeState.UsesWordOverlayTransport(_host.EasyReadMode);
            var sourceLang = _host.SourceLanguage;
            var targetLang = _host.TargetLanguage;
            var targetLangs = ResolveNormalizedTargetLanguages();
            // Mode 3 always needs at least one target column, so "en" is used when the host
            // resolves none. The same default appears in every path that counts targets.
            if (readingMode == 3 && targetLangs.Count == 0)
                targetLangs = ["en"];

            // This stores the caller's sentences before the new session exists, so they also reach
            // the old session if one is still set. The new session receives them separately below,
            // and only for transport mode 2.
            UpdateRetainedSentenceTranslations(retainedSentences);
            var wordResults = await StartWordAnnotationSessionAsync(
                text,
                sourceLang,
                targetLang,
                annotationTransportMode,
                wordOverlay,
                annotationTransportMode == 2 ? retainedSentences : null,
                targetLangs.Count);

            if (!ReaderModeState.IsAssistedReadingEnabled(_host.EasyReadMode))
                return;

            // Sentences held by the new session take precedence. The caller's retained sentences
            // are used only for transport mode 2.
            var result = SerializeResult(
                annotationTransportMode,
                wordOverlay,
                sourceLang,
                wordResults,
                GetSentenceTranslationsSnapshot(_wordAnnotationSession) ??
                (annotationTransportMode == 2 ? retainedSentences : null),
                targetLangs.Count);

            await _host.PushAnnotationResultAsync(result);
        }
        catch (OperationCanceledException)
        {
            // Ignore overlay trigger cancellation.
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[EasyRead] Assisted-reading overlay trigger failed: {ex}");
            TranslationError = BuildTranslationErrorMessage(ex);
        }
        finally
        {
            // TranslationDone is cleared as well, so the overlay path never shows the fade-out
            // state.
            if (refreshNeeded)
            {
                IsTranslating = false;
                TranslationDone = false;
                await _host.RequestRefreshAsync();
            }
        }
    }

    public async Task RetranslateChapterAsync()
    {
        if (_host.EasyReadMode == ReaderEasyReadMode.None)
            return;

        // Everything running is stopped before the host resets the chapter, so no stale sentence
        // can be pushed into the reset view.
        Cancel(clearScheduler: true, resetProgress: true);
        await _host.ResetChapterTranslationsAsync();
        await _host.RequestRefreshAsync();
        // Not awaited: the caller returns once the UI is reset, while cache invalidation and the
        // new trigger run in the background.
        _ = ClearCacheAndRetriggerAsync();
    }

    /// <summary>
    /// Entry point for the easy-read plugin interface. No trigger version is passed, so the trigger
    /// gate never blocks its updates. The JSON result is read back case-insensitively, and an empty
    /// result is returned if deserialization yields null.
    /// </summary>
    public async Task<ReaderEasyReadResult> TranslateAsync(ReaderEasyReadRequest request, CancellationToken ct = default)
    {
        var result = await HandleTranslateWordsAsync(request.Text, cancellationToken: ct);
        return JsonSerializer.Deserialize<ReaderEasyReadResult>(result, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? new ReaderEasyReadResult(0, false, _host.SourceLanguage, new Dictionary<string, AnnotationWordResult>(), null, 0);
    }

    /// <summary>
    /// Order matters. The trigger token is cancelled first, then the schedulers are cancelled (and
    /// dropped if clearScheduler is set), then the sentence run's token is cancelled and disposed.
    /// With resetProgress false the counters and error message survive; only IsTranslating is
    /// cleared.
    /// </summary>
    public void Cancel(bool clearScheduler, bool resetProgress, bool cancelTrigger = true)
    {
        if (cancelTrigger)
            _translationTriggerGate.CancelCurrent();
        _translationScheduler?.CancelAll();
        _multiTargetTranslationScheduler?.CancelAll();
        _wordAnnotationSession?.Scheduler.CancelAll();
        if (clearScheduler)
        {
            _translationScheduler = null;
            _multiTargetTranslationScheduler = null;
            _wordAnnotationSession = null;
        }
        _translationCts?.Cancel();
        _translationCts?.Dispose();
        _translationCts = null;
        _pendingParagraphJson = null;
        _retainedSentenceTranslations = null;
        IsTranslating = false;

        if (!resetProgress)
            return;

        TranslationDone = false;
        TranslatingCompleted = 0;
        TranslatingTotal = 0;
        TranslationError = null;
    }

    /// <summary>
    /// Polls the host for paragraph texts once per configured delay. A snapshot counts as stable
    /// when two consecutive accepted reads have the same stability signature. For example, with
    /// delays [0, 100ms, 100ms], signatures A then A return at the second attempt. With a single
    /// delay it can never stabilize, and the HTML fallback is used.
    /// </summary>
    private async Task<string?> WaitForStableParagraphJsonAsync(CancellationToken ct)
    {
        var chapterHtml = _host.Content?.HtmlContent;
        string? previousSignature = null;
        var delays = _options.ParagraphSnapshotPollDelays;
        for (var attempt = 0; attempt < delays.Count; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            var delay = delays[attempt];
            // A zero or negative delay means the host is read immediately on that attempt.
            if (delay > TimeSpan.Zero)
                await Task.Delay(delay, ct);
            ct.ThrowIfCancellationRequested();

            string? json;
            // Read, parse and empty failures skip to the next attempt without resetting
            // previousSignature. A failed read between two equal snapshots still counts as stable.
            try
            {
                json = await _host.ReadParagraphTextsJsonAsync();
            }
            catch
            {
                Console.WriteLine(
                    $"[NlpWorkflow] Paragraph snapshot read threw for book={_host.ReaderBookId} ch={_host.CurrentChapterIndex} attempt={attempt + 1}");
                continue;
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                Console.WriteLine(
                    $"[NlpWorkflow] Paragraph snapshot empty for book={_host.ReaderBookId} ch={_host.CurrentChapterIndex} attempt={attempt + 1}");
                continue;
            }

            List<ParagraphData>? paragraphs;
            try
            {
                paragraphs = JsonSerializer.Deserialize<List<ParagraphData>>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
            }
            catch
            {
                Console.WriteLine(
                    $"[NlpWorkflow] Paragraph snapshot parse failed for book={_host.ReaderBookId} ch={_host.CurrentChapterIndex} attempt={attempt + 1}");
                continue;
            }

            if (paragraphs is null || paragraphs.Count == 0)
            {
                Console.WriteLine(
                    $"[NlpWorkflow] Paragraph snapshot had no paragraphs for book={_host.ReaderBookId} ch={_host.CurrentChapterIndex} attempt={attempt + 1}");
                continue;
            }

            Console.WriteLine(
                $"[NlpWorkflow] Paragraph snapshot read ok for book={_host.ReaderBookId} ch={_host.CurrentChapterIndex} attempt={attempt + 1} paragraphs={paragraphs.Count}");

            // A snapshot that does not fit the chapter HTML resets the comparison, so two fresh
            // matching reads are needed after a rejection.
            if (!string.IsNullOrWhiteSpace(chapterHtml) &&
                !ParagraphSnapshotValidator.IsCompatibleWithHtml(paragraphs, chapterHtml))
            {
                Console.WriteLine($"[Parallel] Rejected mismatched paragraph snapshot for ch{_host.CurrentChapterIndex} (attempt {attempt + 1}).");
                previousSignature = null;
                continue;
            }

            var signature = ParagraphSnapshotValidator.CreateStabilitySignature(paragraphs);
            if (signature == previousSignature)
            {
                Console.WriteLine(
                    $"[NlpWorkflow] Paragraph snapshot stabilized for book={_host.ReaderBookId} ch={_host.CurrentChapterIndex} attempt={attempt + 1}");
                return json;
            }

            previousSignature = signature;
        }

        // When polling runs out, paragraphs are rebuilt locally from the chapter HTML. null is
        // returned only if that also yields nothing.
        if (!string.IsNullOrWhiteSpace(chapterHtml))
        {
            var localFallback = BuildParagraphSnapshotFromHtml(chapterHtml);
            if (!string.IsNullOrWhiteSpace(localFallback))
            {
                Console.WriteLine($"[NlpWorkflow] Falling back to HTML paragraph snapshot for book={_host.ReaderBookId} ch={_host.CurrentChapterIndex}");
                return localFallback;
            }
        }

        Console.WriteLine(
            $"[NlpWorkflow] Paragraph snapshot never stabilized for book={_host.ReaderBookId} ch={_host.CurrentChapterIndex}");
        return null;
    }

    /// <summary>
    /// A null version (TranslateAsync or the overlay path) allows every update as long as easy-read
    /// mode is not None. Otherwise the gate decides from the version and the token.
    /// </summary>
    private bool CanDispatchTranslationUpdate(
        int? triggerVersion,
        CancellationToken ct)
    {
        if (_host.EasyReadMode == ReaderEasyReadMode.None)
            return false;

        return !triggerVersion.HasValue ||
            _translationTriggerGate.AllowsDispatch(triggerVersion.Value, ct);
    }

    /// <summary>
    /// Invalidates the coordinator cache for each target language, then clears the annotation
    /// plugin's sentence cache, then retriggers. CancellationToken.None keeps the Cancel call that
    /// preceded it from aborting the cache clear.
    /// </summary>
    private async Task ClearCacheAndRetriggerAsync()
    {
        try
        {
            var chapterContentId = BuildContentId(_host.ReaderBookId, _host.CurrentChapterIndex);
            var targetLangs = ResolveNormalizedTargetLanguages();
            var readingMode = ReaderModeState.GetReadingMode(_host.EasyReadMode);
            if (readingMode == 3 && targetLangs.Count == 0)
                targetLangs = ["en"];

            foreach (var tgt in targetLangs)
            {
                await _translationCoordinator.InvalidateAllCacheAsync(
                    chapterContentId,
                    _host.SourceLanguage,
                    tgt,
                    CancellationToken.None);
            }

            // Drops any leftover snapshot so the new trigger waits for a fresh one.
            if (readingMode == 3 && _pendingParagraphJson is not null)
                _pendingParagraphJson = null;

            var fullText = _host.Content?.HtmlContent;
            if (!string.IsNullOrWhiteSpace(fullText))
            {
                // The sentence cache is cleared with plain tag-stripped, decoded text. This
                // differs from ExtractReadableText, which also inserts line breaks and normalizes
                // spacing.
                var extracted = Regex.Replace(fullText, "<[^>]+>", " ");
                extracted = WebUtility.HtmlDecode(extracted);
                await _readerAnnotationPlugin.ClearSentenceCacheAsync(
                    extracted,
                    _host.SourceLanguage,
                    targetLangs,
                    CancellationToken.None);
            }
        }
        catch (Exception ex)
        {
            // A cache failure is logged only; the chapter is still retriggered below.
            Console.WriteLine("[Retranslate] Cache clear failed: " + ex.Message);
        }

        await TriggerAsync();
    }

    /// <summary>
    /// Example: book "b1", chapter 4, mode 3, source "en", target "zh", resolved targets
    /// ["zh","ja"] give "b1|4|3|en|zh|zh,ja". Any change to a segment lets a new trigger through
    /// the duplicate check.
    /// </summary>
    private string BuildTriggerSignature(int readingMode)
    {
        const string separator = "|";
        var segments = new[]
        {
            _host.ReaderBookId,
            _host.CurrentChapterIndex.ToString(),
            readingMode.ToString(),
            _host.SourceLanguage,
            _host.TargetLanguage,
            string.Join(",", _host.ResolveTargetLanguages())
        };

        return string.Join(separator, segments);
    }

    /// <summary>
    /// The root search prefers the reader's column container, then body, then the whole document.
    /// null means no paragraph with text was found.
    /// </summary>
    private static string? BuildParagraphSnapshotFromHtml(string htmlContent)
    {
        var doc = new HtmlDocument();
        doc.LoadHtml(htmlContent);
        var root = doc.GetElementbyId("columnsContainer")
            ?? doc.DocumentNode.SelectSingleNode("//body")
            ?? doc.DocumentNode;

        var paragraphs = new List<ParagraphData>();
        ExtractParagraphNodes(root, paragraphs);
        if (paragraphs.Count == 0)
            return null;

        return JsonSerializer.Serialize(paragraphs);
    }

    /// <summary>
    /// A block element with block children is recursed into, but list items, dd and dt are taken
    /// whole, nested blocks included. A leaf block becomes one paragraph. Index is the running
    /// position in the output, not a DOM position. Text nodes are skipped, so loose text beside
    /// block children is not emitted.
    /// </summary>
    private static void ExtractParagraphNodes(HtmlNode parent, List<ParagraphData> output)
    {
        foreach (var node in parent.ChildNodes)
        {
            if (node.NodeType != HtmlNodeType.Element)
                continue;

            var tag = node.Name.ToLowerInvariant();
            if (tag is "script" or "style" or "template")
                continue;

            if (IsBlockTag(tag))
            {
                // Recursing avoids emitting a container's text as well as its children's text,
                // which would duplicate every paragraph.
                if (!IsListItemTag(tag) && HasBlockElementChildren(node))
                {
                    ExtractParagraphNodes(node, output);
                    continue;
                }

                var text = NormalizeHtmlParagraphText(node.InnerText);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    output.Add(new ParagraphData
                    {
                        Index = output.Count,
                        Text = text
                    });
                }
                continue;
            }

            // A non-block element, such as a span, is only descended into when it wraps block
            // elements. Its own inline text is not emitted.
            if (HasBlockElementChildren(node))
                ExtractParagraphNodes(node, output);
        }
    }

    private static bool HasBlockElementChildren(HtmlNode node)
    {
        foreach (var child in node.ChildNodes)
        {
            if (child.NodeType == HtmlNodeType.Element && IsBlockTag(child.Name.ToLowerInvariant()))
                return true;
        }
        return false;
    }

    private static bool IsListItemTag(string tag) =>
        tag is "li" or "dd" or "dt";

    private static bool IsBlockTag(string tag) =>
        tag is "article" or "section" or "aside" or "table" or "blockquote" or "figcaption" or "dd" or "td"
            or "dl" or "ol" or "ul" or "dt" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6" or "li"
            or "th" or "div" or "nav" or "pre" or "figure" or "footer" or "header" or "main" or "p";

    /// <summary>
    /// Decodes entities, turns non-breaking spaces, line breaks and tabs into spaces, maps curly
    /// quotes and en and em dashes to ASCII, then collapses whitespace. For example, "“Hi”\n—\tyes"
    /// becomes "\"Hi\" - yes".
    /// </summary>
    private static string NormalizeHtmlParagraphText(string text)
    {
        var decoded = WebUtility.HtmlDecode(text ?? string.Empty);
        decoded = decoded.Replace('\u00A0', ' ');
        decoded = decoded.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Replace('\n', ' ')
            .Replace('\t', ' ')
            .Replace("“", "\"", StringComparison.Ordinal)
            .Replace("”", "\"", StringComparison.Ordinal)
            .Replace("‘", "'", StringComparison.Ordinal)
            .Replace("’", "'", StringComparison.Ordinal)
            .Replace("—", "-", StringComparison.Ordinal)
            .Replace("–", "-", StringComparison.Ordinal);

        return Regex.Replace(decoded, @"\s+", " ").Trim();
    }

    /// <summary>
    /// Core pipeline. It resolves modes and languages, produces word results (streamed scopes or an
    /// assisted-reading session), then, when the request gate allows, starts sentence streaming and
    /// returns one JSON result. Each early return after words have started still carries the word
    /// results and null sentences. The finally block clears IsTranslating only when this call is
    /// still allowed to dispatch.
    /// </summary>
    private async Task<string?> HandleTranslateWordsAsync(
        string? data,
        int? triggerVersion = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var readingMode = ReaderModeState.GetReadingMode(_host.EasyReadMode);
            var annotationTransportMode = ReaderModeState.GetAnnotationTransportMode(_host.EasyReadMode);
            var assistedReadingEnabled = ReaderModeState.IsAssistedReadingEnabled(_host.EasyReadMode);
            var wordOverlay = ReaderModeState.UsesWordOverlayTransport(_host.EasyReadMode);

            var sourceLang = _host.SourceLanguage;
            var targetLang = _host.TargetLanguage;

            Console.WriteLine(
                $"[NlpWorkflow] HandleTranslateWordsAsync book={_host.ReaderBookId} ch={_host.CurrentChapterIndex} mode={readingMode} assisted={assistedReadingEnabled} wordOverlay={wordOverlay} src={sourceLang} tgt={targetLang} provider={_config.AiProviderId} hasKey={!string.IsNullOrWhiteSpace(_config.AiApiKey)} dataLen={(data ?? string.Empty).Length}");

            // Shortcut for mode 0 without assisted reading when both languages share a primary
            // subtag, for example "en-US" and "en-GB". An empty result is returned and no provider
            // is called.
            if ((!_options.DeterministicTranslationEnabled) &&
                readingMode == 0 &&
                !assistedReadingEnabled &&
                GetPrimarySubtag(sourceLang) == GetPrimarySubtag(targetLang))
            {
                return SerializeResult(
                    annotationTransportMode,
                    wordOverlay,
                    sourceLang,
                    new Dictionary<string, object>(),
                    null,
                    0);
            }

            // Auto-detect CJK characters in data and correct sourceLang if it doesn't match.
            // This handles cases where the library detection failed (e.g. mixed-language content).
            if (!IsCjkLanguage(sourceLang))
            {
                var detected = DetectCjkLanguage(data ?? "");
                if (detected is not null)
                {
                    Console.WriteLine($"[EasyRead] CJK auto-detected from text: {detected} (was: {sourceLang})");
                    // The detected language is written back to the host, so later triggers and the
                    // signature use it too.
                    _host.SourceLanguage = detected;
                    sourceLang = detected;
                }
            }

            // The deterministic path builds results directly from the text and never calls the
            // annotation plugin or a translation provider.
            if (_options.DeterministicTranslationEnabled)
            {
                return await HandleDeterministicTranslationAsync(
                    data,
                    readingMode,
                    wordOverlay,
                    sourceLang,
                    triggerVersion,
                    cancellationToken);
            }

            var targetLangs = ResolveNormalizedTargetLanguages();
            if (readingMode == 3 && targetLangs.Count == 0)
                targetLangs = ["en"];
            var wordResults = new Dictionary<string, AnnotationWordResult>(StringComparer.OrdinalIgnoreCase);

            // Modes 2 and up without assisted reading translate sentences only.
            if (readingMode >= 2 && !assistedReadingEnabled)
            {
                wordResults = new Dictionary<string, AnnotationWordResult>(StringComparer.OrdinalIgnoreCase);
                Console.WriteLine($"[NlpWorkflow] Skip word translation for book={_host.ReaderBookId} ch={_host.CurrentChapterIndex} mode={readingMode}");
            }
            else
            {
                if (assistedReadingEnabled)
                {
                    wordResults = await StartWordAnnotationSessionAsync(
                        data,
                        sourceLang,
                        targetLang,
                        annotationTransportMode,
                        wordOverlay,
                        sentenceTranslations: null,
                        targetLangs.Count,
                        triggerVersion,
                        cancellationToken);
                    Console.WriteLine(
                        $"[NlpWorkflow] Word annotation session ready book={_host.ReaderBookId} ch={_host.CurrentChapterIndex} mode={readingMode} words={wordResults.Count}");
                }
                else
                {
                    // Assisted reading is false in this branch, so the scope resolver returns one
                    // scope holding the whole text.
                    var wordScopes = await ResolveWordTranslationScopesAsync(
                        data,
                        readingMode,
                        assistedReadingEnabled,
                        cancellationToken);
                    Console.WriteLine(
                        $"[NlpWorkflow] Word translation scopes ready book={_host.ReaderBookId} ch={_host.CurrentChapterIndex} mode={readingMode} assisted={assistedReadingEnabled} wordOverlay={wordOverlay} scopes={wordScopes.Count}");
                    wordResults = new Dictionary<string, AnnotationWordResult>(StringComparer.OrdinalIgnoreCase);
                    wordResults = await TranslateWordScopesStreamingAsync(
                        wordScopes,
                        sourceLang,
                        targetLang,
                        wordResults,
                        annotationTransportMode,
                        wordOverlay,
                        sentenceTranslations: null,
                        targetLangs.Count,
                        triggerVersion,
                        cancellationToken);
                    Console.WriteLine(
                        $"[NlpWorkflow] Word translations ready book={_host.ReaderBookId} ch={_host.CurrentChapterIndex} words={wordResults.Count}");
                }
            }

            // If the call was cancelled or superseded while words were translating, the words are
            // returned and no sentence run starts.
            if (cancellationToken.IsCancellationRequested ||
                (triggerVersion.HasValue && !_translationTriggerGate.IsCurrent(triggerVersion.Value)))
            {
                return SerializeResult(
                    annotationTransportMode,
                    wordOverlay,
                    sourceLang,
                    wordResults,
                    null,
                    targetLangs.Count);
            }

            Dictionary<string, string[]>? sentenceTranslations = null;
            var sentenceTextsMap = new Dictionary<string, string>(StringComparer.Ordinal);
            if (SentenceTranslationRequestGate.ShouldStartSentenceTranslation(
                    UsesContentViewPath,
                    readingMode,
                    triggerVersion,
                    _pendingParagraphJson) &&
                targetLangs.Count > 0)
            {
                if (triggerVersion.HasValue && !_translationTriggerGate.IsCurrent(triggerVersion.Value))
                {
                    return SerializeResult(
                        annotationTransportMode,
                        wordOverlay,
                        sourceLang,
                        wordResults,
                        null,
                        targetLangs.Count);
                }

                // When an uncancelled sentence run already exists and no new paragraph snapshot is
                // waiting to replace it, that run is left alone and no second one is started.
                if (_translationCts is { IsCancellationRequested: false } && _pendingParagraphJson is null)
                {
                    return SerializeResult(
                        annotationTransportMode,
                        wordOverlay,
                        sourceLang,
                        wordResults,
                        null,
                        targetLangs.Count);
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    return SerializeResult(
                        annotationTransportMode,
                        wordOverlay,
                        sourceLang,
                        wordResults,
                        null,
                        targetLangs.Count);
                }

                // The previous run's token is cancelled before a new source is created. The
                // schedulers are handed the new token.
                _translationCts?.Cancel();
                _translationCts?.Dispose();
                _translationCts = new CancellationTokenSource();
                var ct = _translationCts.Token;

                // This consumes _pendingParagraphJson. In mode 3 a missing snapshot gives an empty
                // list, and with it zero paragraphs.
                var sentenceInfos = BuildSentenceInfos(data, readingMode);
                Console.WriteLine(
                    $"[NlpWorkflow] Sentence translation start book={_host.ReaderBookId} ch={_host.CurrentChapterIndex} sentenceCount={sentenceInfos.Count} targetLangs={string.Join(',', targetLangs)}");

                if (triggerVersion.HasValue && !_translationTriggerGate.IsCurrent(triggerVersion.Value))
                {
                    return SerializeResult(
                        annotationTransportMode,
                        wordOverlay,
                        sourceLang,
                        wordResults,
                        null,
                        targetLangs.Count);
                }

                var allTranslations = new Dictionary<string, string[]>(StringComparer.Ordinal);
                var totalSentencesReady = 0;
                // Lock shared with the scheduler callbacks, which write to allTranslations while
                // this method is still running.
                var translationSync = new object();
                // Maps sentence id to source text. Hosts use it to place translations, and mode 2
                // uses it to re-key results.
                sentenceTextsMap = sentenceInfos.ToDictionary(
                    s => s.Id,
                    s => s.Text,
                    StringComparer.Ordinal);

                if (UsesContentViewPath &&
                    wordOverlay &&
                    wordResults.Count > 0)
                {
                    // In overlay mode the finished words are pushed before sentence streaming, so
                    // annotations appear without waiting for sentences.
                    var initialOverlayResult = SerializeResult(
                        annotationTransportMode,
                        wordOverlay: true,
                        sourceLang,
                        wordResults,
                        null,
                        targetLangs.Count);
                    try
                    {
                        await _host.PushAnnotationResultAsync(initialOverlayResult);
                    }
                    catch (ObjectDisposedException)
                    {
                        // Host view was torn down while word-overlay result was pushing; later paths still guard independently.
                    }
                }

                var contentId = BuildContentId(_host.ReaderBookId, _host.CurrentChapterIndex);
                _translationScheduler?.CancelAll();
                _multiTargetTranslationScheduler?.CancelAll();
                // Example: the highest paragraph index is 7, so 8 paragraphs. With no sentences
                // this is 0, and the fallback viewport becomes (0, -1).
                _totalParagraphs = sentenceInfos.Count > 0 ? sentenceInfos.Max(s => s.ParagraphIndex) + 1 : 0;

                // Only mode 3 reads the live viewport. Otherwise the first ten paragraphs, 0 to 9,
                // are treated as visible; a 4-paragraph chapter gives (0, 3).
                var viewport = await ResolveInitialViewportAsync(readingMode)
                               ?? new ViewportRange(0, Math.Min(9, _totalParagraphs - 1));

                // The viewport read is another await, so supersession is checked again. The
                // schedulers and run just prepared are cancelled before returning.
                if (triggerVersion.HasValue && !_translationTriggerGate.IsCurrent(triggerVersion.Value))
                {
                    _translationScheduler?.CancelAll();
                    _multiTargetTranslationScheduler?.CancelAll();
                    _translationCts?.Cancel();
                    return SerializeResult(
                        annotationTransportMode,
                        wordOverlay,
                        sourceLang,
                        wordResults,
                        null,
                        targetLangs.Count);
                }

                if (readingMode == 3 && targetLangs.Count > 1)
                {
                    await StartMultiTargetStreamingAsync(
                        sentenceInfos,
                        targetLangs,
                        sourceLang,
                        contentId,
                        viewport,
                        sentenceTextsMap,
                        allTranslations,
                        translationSync,
                        triggerVersion,
                        ct,
                        readyCounter: () => Interlocked.Increment(ref totalSentencesReady));
                }
                else
                {
                    await StartSingleTargetStreamingAsync(
                        sentenceInfos,
                        targetLangs[0],
                        sourceLang,
                        contentId,
                        viewport,
                        readingMode,
                        sentenceTextsMap,
                        allTranslations,
                        translationSync,
                        triggerVersion,
                        ct,
                        readyCounter: () => ++totalSentencesReady);
                }

                // The settle delay gives sentences that finish soon after start time to reach
                // allTranslations before the one-shot batch push below. Cancelling ct during the
                // delay ends in the OperationCanceledException handler.
                if (_options.InitialSentenceSettleDelay > TimeSpan.Zero)
                    await Task.Delay(_options.InitialSentenceSettleDelay, ct);

                if (allTranslations.Count > 0 &&
                    CanDispatchTranslationUpdate(triggerVersion, ct))
                {
                    Dictionary<string, string[]> pushTranslations;
                    lock (translationSync)
                    {
                        // Rows are cloned under the lock because scheduler callbacks may replace
                        // them while the push is serialized.
                        pushTranslations = allTranslations
                            .ToDictionary(kv => kv.Key, kv => (string[])kv.Value.Clone(), StringComparer.Ordinal);
                    }
                    try
                    {
                        if (readingMode == 2)
                        {
                            await _host.PushContentViewSentencesAsync(pushTranslations, sentenceTextsMap);
                        }
                        else
                        {
                            await _host.PushParallelSentencesAsync(
                                pushTranslations,
                                totalSentencesReady,
                                sentenceInfos.Count,
                                sentenceTextsMap,
                                triggerVersion);
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // WebView was destroyed during scheduler stream; partial results are useless.
                    }
                }

                // This final snapshot becomes the returned sentences. Sentences that arrive later
                // are delivered only through the streaming callbacks.
                lock (translationSync)
                {
                    sentenceTranslations = allTranslations
                        .ToDictionary(kv => kv.Key, kv => (string[])kv.Value.Clone(), StringComparer.Ordinal);
                }
            }

            // Mode 2 keys translations by source sentence text rather than by id. For example,
            // {"s1": ["Hola"]} with "s1" mapped to "Hello." becomes {"Hello.": ["Hola"]}.
            var renderedSentenceTranslations = readingMode == 2
                ? RemapSentencesForContentView(sentenceTranslations, sentenceTextsMap)
                : sentenceTranslations;

            UpdateRetainedSentenceTranslations(renderedSentenceTranslations ?? sentenceTranslations);

            // A live word session's sentences take precedence. Transport mode 2 otherwise receives
            // the text-keyed form.
            return SerializeResult(
                annotationTransportMode,
                wordOverlay,
                sourceLang,
                wordResults,
                GetSentenceTranslationsSnapshot(_wordAnnotationSession) ??
                (annotationTransportMode == 2 ? renderedSentenceTranslations : sentenceTranslations),
                targetLangs.Count);
        }
        catch (OperationCanceledException)
        {
            // A cancelled run returns an empty result with target count 0 instead of throwing to
            // the caller.
            var annotationTransportMode = ReaderModeState.GetAnnotationTransportMode(_host.EasyReadMode);
            var wordOverlay = ReaderModeState.UsesWordOverlayTransport(_host.EasyReadMode);
            return SerializeResult(annotationTransportMode, wordOverlay, _host.SourceLanguage, new Dictionary<string, object>(), null, 0);
        }
        finally
        {
            if (CanDispatchTranslationUpdate(triggerVersion, cancellationToken))
            {
                IsTranslating = false;
                await _host.RequestRefreshAsync();
            }
        }
    }

    /// <summary>
    /// Builds words and sentences straight from the input text and pushes the sentences once, with
    /// ready and total counts both equal to the sentence count. It consumes the pending paragraph
    /// snapshot if there is one. Unlike BuildSentenceInfos, it falls back to sentence-splitting the
    /// raw text even in mode 3.
    /// </summary>
    private async Task<string?> HandleDeterministicTranslationAsync(
        string? data,
        int readingMode,
        bool wordOverlay,
        string sourceLang,
        int? triggerVersion,
        CancellationToken triggerCt)
    {
        var fakeWords = BuildDeterministicWordResults(data ?? string.Empty);
        Dictionary<string, string[]>? fakeSentences = null;
        var sentenceTextsMap = new Dictionary<string, string>(StringComparer.Ordinal);

        var targetLangs = ResolveNormalizedTargetLanguages();
        if (readingMode == 3 && targetLangs.Count == 0)
            targetLangs = ["en"];

        if (readingMode >= 2 && targetLangs.Count > 0)
        {
            var paragraphJson = _pendingParagraphJson;
            _pendingParagraphJson = null;
            List<SentenceInfo> sentenceInfos;
            if (!string.IsNullOrWhiteSpace(paragraphJson))
            {
                sentenceInfos = BuildSentenceInfosFromParagraphs(
                    JsonSerializer.Deserialize<List<ParagraphData>>(
                        paragraphJson,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? []);
            }
            else
            {
                // Without a snapshot every sentence is placed in paragraph 0, with its position in
                // the text as sentence index.
                sentenceInfos = SplitSentences(data ?? string.Empty)
                    .Select((text, i) => new SentenceInfo(0, i, text))
                    .ToList();
            }

            fakeSentences = BuildDeterministicSentenceTranslations(sentenceInfos, targetLangs);

            if (fakeSentences.Count > 0 && CanDispatchTranslationUpdate(triggerVersion, triggerCt))
            {
                sentenceTextsMap = sentenceInfos.ToDictionary(
                    s => s.Id,
                    s => s.Text,
                    StringComparer.Ordinal);

                if (readingMode == 2)
                {
                    await _host.PushContentViewSentencesAsync(fakeSentences, sentenceTextsMap);
                }
                else
                {
                    await _host.PushParallelSentencesAsync(
                        fakeSentences,
                        fakeSentences.Count,
                        fakeSentences.Count,
                        sentenceTextsMap,
                        triggerVersion);
                }
            }
        }

        var deterministicSentenceResult = readingMode == 2
            ? RemapSentencesForContentView(fakeSentences, sentenceTextsMap)
            : fakeSentences;

        return SerializeResult(
            ReaderModeState.GetAnnotationTransportMode(_host.EasyReadMode),
            wordOverlay,
            sourceLang,
            fakeWords,
            deterministicSentenceResult,
            targetLangs.Count);
    }

    /// <summary>
    /// Consumes the pending snapshot. In mode 3 no snapshot means no sentences, because parallel
    /// rows must line up with real paragraphs. In other modes the raw text is split into sentences
    /// under paragraph 0.
    /// </summary>
    private List<SentenceInfo> BuildSentenceInfos(string? data, int readingMode)
    {
        var paragraphJson = _pendingParagraphJson;
        _pendingParagraphJson = null;
        if (readingMode == 3 && string.IsNullOrWhiteSpace(paragraphJson))
            return [];

        if (!string.IsNullOrWhiteSpace(paragraphJson))
        {
            var paragraphs = JsonSerializer.Deserialize<List<ParagraphData>>(
                paragraphJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                               ?? new List<ParagraphData>();
            return BuildSentenceInfosFromParagraphs(paragraphs);
        }

        return SplitSentences(data ?? "")
            .Select((text, i) => new SentenceInfo(0, i, text))
            .ToList();
    }

    /// <summary>
    /// Blank paragraphs are skipped. Each sentence keeps its paragraph's Index and its position
    /// inside that paragraph; for example, "Hi. Bye!" at index 4 gives (4, 0, "Hi.") and (4, 1,
    /// "Bye!").
    /// </summary>
    private static List<SentenceInfo> BuildSentenceInfosFromParagraphs(IEnumerable<ParagraphData> paragraphs)
    {
        var infos = new List<SentenceInfo>();
        foreach (var p in paragraphs)
        {
            if (string.IsNullOrWhiteSpace(p.Text))
                continue;

            var sentSplit = SplitSentences(p.Text);
            for (var i = 0; i < sentSplit.Count; i++)
                infos.Add(new SentenceInfo(p.Index, i, sentSplit[i]));
        }
        return infos;
    }

    /// <summary>
    /// Any read or parse failure gives null, and the caller then falls back to the first ten
    /// paragraphs.
    /// </summary>
    private async Task<ViewportRange?> ResolveInitialViewportAsync(int readingMode)
    {
        if (readingMode != 3)
            return null;

        try
        {
            var json = await _host.ReadViewportRangeJsonAsync();
            if (json is null)
                return null;

            var vp = JsonSerializer.Deserialize<ViewportRangeDto>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return vp is null ? null : new ViewportRange(vp.topParaIdx, vp.bottomParaIdx);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Merges a batch into the cumulative dictionary, where a repeated term (case-insensitive)
    /// takes the newer details. The whole cumulative set is pushed each time, not just the batch.
    /// When a session's syncRoot is given, the merge and copy happen under that lock, because
    /// session results are also read by GetWordAnnotationResultsSnapshot.
    /// </summary>
    private async Task HandleWordTranslationBatchReadyAsync(
        Dictionary<string, AnnotationWordResult> cumulativeResults,
        Dictionary<string, AnnotationWordResult> batchResults,
        int annotationTransportMode,
        bool wordOverlay,
        string sourceLang,
        Dictionary<string, string[]>? sentenceTranslations,
        int targetLangCount,
        int? triggerVersion,
        CancellationToken triggerCt,
        object? syncRoot = null)
    {
        if (batchResults.Count == 0 || !CanDispatchTranslationUpdate(triggerVersion, triggerCt))
            return;

        Dictionary<string, AnnotationWordResult> pushResult;
        if (syncRoot is null)
        {
            foreach (var (term, details) in batchResults)
                cumulativeResults[term] = details;
            pushResult = cumulativeResults.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        }
        else
        {
            lock (syncRoot)
            {
                foreach (var (term, details) in batchResults)
                    cumulativeResults[term] = details;

                pushResult = cumulativeResults.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
            }
        }

        var batchResultJson = SerializeResult(
            annotationTransportMode,
            wordOverlay,
            sourceLang,
            pushResult,
            sentenceTranslations,
            targetLangCount);

        try
        {
            await _host.PushAnnotationResultAsync(batchResultJson);
        }
        catch (ObjectDisposedException)
        {
            // Host view was torn down (e.g. mode switch) while partial result was streaming.
        }
    }

    /// <summary>
    /// A viewport-driven word session needs both paragraphs and a viewport. If either is missing,
    /// the old session is dropped and words are translated as priority scopes instead. Otherwise a
    /// new scheduler is built, the previous session is cancelled, and the initial viewport is
    /// processed. The returned snapshot may hold only the words finished so far.
    /// </summary>
    private async Task<Dictionary<string, AnnotationWordResult>> StartWordAnnotationSessionAsync(
        string fullText,
        string sourceLang,
        string targetLang,
        int annotationTransportMode,
        bool wordOverlay,
        Dictionary<string, string[]>? sentenceTranslations,
        int targetLangCount,
        int? triggerVersion = null,
        CancellationToken triggerCt = default)
    {
        var paragraphs = await ResolveWordAnnotationParagraphsAsync(fullText);
        var viewport = await ResolveCurrentViewportAsync();
        if (paragraphs is null || paragraphs.Count == 0 || viewport is null)
        {
            _wordAnnotationSession?.Scheduler.CancelAll();
            _wordAnnotationSession = null;
            var wordScopes = await ResolveWordTranslationScopesAsync(
                fullText,
                ReaderModeState.GetReadingMode(_host.EasyReadMode),
                assistedReadingEnabled: true,
                triggerCt);
            Console.WriteLine(
                $"[NlpWorkflow] Word translation scopes ready book={_host.ReaderBookId} ch={_host.CurrentChapterIndex} mode={ReaderModeState.GetReadingMode(_host.EasyReadMode)} assisted=true wordOverlay={wordOverlay} scopes={wordScopes.Count}");
            return await TranslateWordScopesStreamingAsync(
                wordScopes,
                sourceLang,
                targetLang,
                new Dictionary<string, AnnotationWordResult>(StringComparer.OrdinalIgnoreCase),
                annotationTransportMode,
                wordOverlay,
                sentenceTranslations,
                targetLangCount,
                triggerVersion,
                triggerCt);
        }

        var scheduler = new WordAnnotationScheduler(
            new WorkflowWordAnnotationExecutor(_readerAnnotationPlugin, sourceLang, targetLang));
        var session = new WordAnnotationSession
        {
            Scheduler = scheduler,
            Results = new Dictionary<string, AnnotationWordResult>(StringComparer.OrdinalIgnoreCase),
            AnnotationTransportMode = annotationTransportMode,
            WordOverlay = wordOverlay,
            SourceLang = sourceLang,
            TargetLangCount = targetLangCount,
            TotalParagraphs = Math.Max(1, paragraphs.Max(paragraph => paragraph.Index) + 1),
            SentenceTranslations = CloneSentenceTranslations(sentenceTranslations),
            TriggerVersion = triggerVersion,
            TriggerToken = triggerCt
        };

        // The previous session is cancelled before replacement, so its callbacks stop producing
        // work for a result set no longer returned.
        _wordAnnotationSession?.Scheduler.CancelAll();
        _wordAnnotationSession = session;

        // The sentence snapshot is taken when each batch arrives, so sentence translations stored
        // later through UpdateRetainedSentenceTranslations are included in later word pushes.
        scheduler.OnBatchReady = async (batchResults, completedCount, totalCount) =>
        {
            var sentenceTranslationsSnapshot = GetSentenceTranslationsSnapshot(session);
            await HandleWordTranslationBatchReadyAsync(
                session.Results,
                batchResults,
                session.AnnotationTransportMode,
                session.WordOverlay,
                session.SourceLang,
                sentenceTranslationsSnapshot,
                session.TargetLangCount,
                session.TriggerVersion,
                session.TriggerToken,
                session.SyncRoot);
        };

        scheduler.OnError = ex =>
        {
            // Fire-and-forget; the error reaches the UI only while this trigger may still
            // dispatch.
            _ = HandleTranslationErrorAsync(ex, triggerVersion, triggerCt);
        };

        // Initialize must run before the first viewport call, which starts annotation work for the
        // visible paragraphs.
        scheduler.Initialize(paragraphs);
        await scheduler.OnViewportChangedAsync(viewport, session.TotalParagraphs);
        return GetWordAnnotationResultsSnapshot(session);
    }

    /// <summary>
    /// Paragraph sources in order: the pending snapshot (read but not consumed), a fresh host read,
    /// then paragraphs rebuilt from the chapter HTML. Blank paragraphs are removed and the rest
    /// sorted by Index. null is returned for blank input text.
    /// </summary>
    private async Task<List<ParagraphData>?> ResolveWordAnnotationParagraphsAsync(string fullText)
    {
        if (string.IsNullOrWhiteSpace(fullText))
            return null;

        var paragraphJson = _pendingParagraphJson;
        if (string.IsNullOrWhiteSpace(paragraphJson))
        {
            try
            {
                paragraphJson = await _host.ReadParagraphTextsJsonAsync();
            }
            catch
            {
                paragraphJson = null;
            }
        }

        List<ParagraphData>? paragraphs = null;
        if (!string.IsNullOrWhiteSpace(paragraphJson))
        {
            try
            {
                paragraphs = JsonSerializer.Deserialize<List<ParagraphData>>(
                    paragraphJson,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch
            {
                paragraphs = null;
            }
        }

        if (paragraphs is null || paragraphs.Count == 0)
        {
            if (!string.IsNullOrWhiteSpace(_host.Content?.HtmlContent))
            {
                var htmlSnapshot = BuildParagraphSnapshotFromHtml(_host.Content.HtmlContent);
                if (!string.IsNullOrWhiteSpace(htmlSnapshot))
                {
                    try
                    {
                        paragraphs = JsonSerializer.Deserialize<List<ParagraphData>>(
                            htmlSnapshot,
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    }
                    catch
                    {
                        paragraphs = null;
                    }
                }
            }
        }

        return paragraphs?
            .Where(paragraph => !string.IsNullOrWhiteSpace(paragraph.Text))
            .OrderBy(paragraph => paragraph.Index)
            .ToList();
    }

    /// <summary>
    /// Any failure gives null, which makes StartWordAnnotationSessionAsync use scope streaming.
    /// </summary>
    private async Task<ViewportRange?> ResolveCurrentViewportAsync()
    {
        try
        {
            var viewportJson = await _host.ReadViewportRangeJsonAsync();
            if (string.IsNullOrWhiteSpace(viewportJson))
                return null;

            var viewportDto = JsonSerializer.Deserialize<ViewportRangeDto>(
                viewportJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            return viewportDto is null
                ? null
                : new ViewportRange(viewportDto.topParaIdx, viewportDto.bottomParaIdx);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Both copies are independent clones. The session copy is written under the session lock.
    /// Callers inside a translationSync lock take the two locks in that order, translationSync and
    /// then SyncRoot.
    /// </summary>
    private void UpdateRetainedSentenceTranslations(Dictionary<string, string[]>? translations)
    {
        _retainedSentenceTranslations = CloneSentenceTranslations(translations);
        if (_wordAnnotationSession is null)
            return;

        lock (_wordAnnotationSession.SyncRoot)
        {
            _wordAnnotationSession.SentenceTranslations = CloneSentenceTranslations(translations);
        }
    }

    private static Dictionary<string, AnnotationWordResult> GetWordAnnotationResultsSnapshot(
        WordAnnotationSession session)
    {
        lock (session.SyncRoot)
        {
            return session.Results.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        }
    }

    private static Dictionary<string, string[]>? GetSentenceTranslationsSnapshot(
        WordAnnotationSession? session)
    {
        if (session is null)
            return null;

        lock (session.SyncRoot)
        {
            return CloneSentenceTranslations(session.SentenceTranslations);
        }
    }

    /// <summary>
    /// Arrays are cloned so that readers of a snapshot can't see a row later replaced or merged by
    /// a callback. A null input stays null.
    /// </summary>
    private static Dictionary<string, string[]>? CloneSentenceTranslations(Dictionary<string, string[]>? translations)
    {
        if (translations is null)
            return null;

        return translations.ToDictionary(
            kv => kv.Key,
            kv => (string[])kv.Value.Clone(),
            StringComparer.Ordinal);
    }

    /// <summary>
    /// Translates the scopes one after another in the order given (visible, nearby, rest), so
    /// visible words stream first. Each batch pushes the caller's cumulative dictionary. The
    /// returned dictionary is built only from each scope's final results, with later scopes
    /// overwriting earlier terms.
    /// </summary>
    private async Task<Dictionary<string, AnnotationWordResult>> TranslateWordScopesStreamingAsync(
        IReadOnlyList<WordTranslationScope> scopes,
        string sourceLang,
        string targetLang,
        Dictionary<string, AnnotationWordResult> cumulativeResults,
        int annotationTransportMode,
        bool wordOverlay,
        Dictionary<string, string[]>? sentenceTranslations,
        int targetLangCount,
        int? triggerVersion,
        CancellationToken triggerCt)
    {
        var results = new Dictionary<string, AnnotationWordResult>(StringComparer.OrdinalIgnoreCase);

        foreach (var scope in scopes)
        {
            triggerCt.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(scope.Text))
                continue;

            var scopeResults = await _readerAnnotationPlugin.TranslateWordsStreamingAsync(
                scope.Text,
                sourceLang,
                targetLang,
                onBatchReady: 
                async (batchResults, _, _) => await HandleWordTranslationBatchReadyAsync(
                    cumulativeResults,
                    batchResults,
                    annotationTransportMode,
                    wordOverlay,
                    sourceLang,
                    sentenceTranslations,
                    targetLangCount,
                    triggerVersion,
                    triggerCt),
                triggerCt);

            foreach (var (term, details) in scopeResults)
                results[term] = details;
        }

        return results;
    }

    /// <summary>
    /// Splits word translation into visible, nearby and rest scopes around the current viewport.
    /// Each word is requested once, in the highest-priority scope it appears in. Without assisted
    /// reading, or when paragraphs, viewport or words are unavailable, the whole text becomes a
    /// single visible-priority scope.
    /// </summary>
    private async Task<IReadOnlyList<WordTranslationScope>> ResolveWordTranslationScopesAsync(
        string? fullText,
        int readingMode,
        bool assistedReadingEnabled,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(fullText))
            return [];

        if (!assistedReadingEnabled)
            return [new WordTranslationScope(ViewportPriorityGrouper.VisiblePriority, fullText)];

        var paragraphJson = _pendingParagraphJson;
        if (string.IsNullOrWhiteSpace(paragraphJson))
        {
            try
            {
                paragraphJson = await _host.ReadParagraphTextsJsonAsync();
            }
            catch
            {
                paragraphJson = null;
            }
        }

        List<ParagraphData>? paragraphs = null;
        if (!string.IsNullOrWhiteSpace(paragraphJson))
        {
            try
            {
                paragraphs = JsonSerializer.Deserialize<List<ParagraphData>>(
                    paragraphJson,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch
            {
                paragraphs = null;
            }
        }

        if (paragraphs is null || paragraphs.Count == 0)
        {
            if (!string.IsNullOrWhiteSpace(_host.Content?.HtmlContent))
            {
                var htmlSnapshot = BuildParagraphSnapshotFromHtml(_host.Content.HtmlContent);
                if (!string.IsNullOrWhiteSpace(htmlSnapshot))
                {
                    try
                    {
                        paragraphs = JsonSerializer.Deserialize<List<ParagraphData>>(
                            htmlSnapshot,
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    }
                    catch
                    {
                        paragraphs = null;
                    }
                }
            }
        }

        if (paragraphs is not { Count: > 0 })
            return [new WordTranslationScope(ViewportPriorityGrouper.VisiblePriority, fullText)];

        ViewportRange? viewport = null;
        try
        {
            var viewportJson = await _host.ReadViewportRangeJsonAsync();
            if (!string.IsNullOrWhiteSpace(viewportJson))
            {
                var viewportDto = JsonSerializer.Deserialize<ViewportRangeDto>(
                    viewportJson,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (viewportDto is not null)
                    viewport = new ViewportRange(viewportDto.topParaIdx, viewportDto.bottomParaIdx);
            }
        }
        catch
        {
            viewport = null;
        }

        ct.ThrowIfCancellationRequested();

        if (viewport is null)
            return [new WordTranslationScope(ViewportPriorityGrouper.VisiblePriority, fullText)];

        // Here each paragraph is one unit with sentence index 0; grouping only needs paragraph
        // positions.
        var sentenceInfos = paragraphs
            .Where(p => !string.IsNullOrWhiteSpace(p.Text))
            .Select(p => new SentenceInfo(p.Index, 0, p.Text!.Trim()))
            .ToList();
        if (sentenceInfos.Count == 0)
            return [new WordTranslationScope(ViewportPriorityGrouper.VisiblePriority, fullText)];

        var totalParagraphs = Math.Max(1, sentenceInfos.Max(p => p.ParagraphIndex) + 1);
        var grouped = ViewportPriorityGrouper.Group(sentenceInfos, viewport, totalParagraphs);

        // Shared across the three calls, so a word already placed in a higher-priority scope is
        // skipped in lower ones.
        var seenWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var scopesList = new List<WordTranslationScope>(3);
        AddWordTranslationScope(scopesList, ViewportPriorityGrouper.VisiblePriority, grouped[ViewportPriorityGrouper.VisiblePriority], seenWords);
        AddWordTranslationScope(scopesList, ViewportPriorityGrouper.NearbyPriority, grouped[ViewportPriorityGrouper.NearbyPriority], seenWords);
        AddWordTranslationScope(scopesList, ViewportPriorityGrouper.RestPriority, grouped[ViewportPriorityGrouper.RestPriority], seenWords);

        return scopesList.Count == 0 ? [new WordTranslationScope(ViewportPriorityGrouper.VisiblePriority, fullText)] : scopesList;
    }

    /// <summary>
    /// The scope text is the distinct words joined with spaces, not the original prose. For
    /// example, visible "The cat sat." gives "the cat sat", and nearby "A cat ran." then gives
    /// "ran". An empty word list adds no scope.
    /// </summary>
    private static void AddWordTranslationScope(
        ICollection<WordTranslationScope> scopes,
        int priority,
        IEnumerable<SentenceInfo> paragraphs,
        ISet<string> seenWords)
    {
        var distinctWords = new List<string>();
        foreach (var paragraph in paragraphs)
        {
            foreach (var word in ExtractDistinctWords(paragraph.Text))
            {
                if (seenWords.Add(word))
                    distinctWords.Add(word);
            }
        }

        if (distinctWords.Count == 0)
            return;

        scopes.Add(new WordTranslationScope(priority, string.Join(' ', distinctWords)));
    }

    /// <summary>
    /// Splits on spaces only and trims surrounding ASCII punctuation. Tokens of one character, or
    /// with characters other than letters, hyphens and apostrophes, are dropped, and the rest are
    /// lowercased. For example, "Don't," becomes "don't", while "x2" and "I" are skipped.
    /// </summary>
    private static IEnumerable<string> ExtractDistinctWords(string text)
    {
        var words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var token in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var cleaned = token.Trim(',', '.', ';', ':', '!', '?', '"', '\'', '(', ')', '[', ']');
            if (cleaned.Length <= 1)
                continue;

            if (!cleaned.All(c => char.IsLetter(c) || c == '-' || c == '\''))
                continue;

            var normalized = cleaned.ToLowerInvariant();
            if (words.Add(normalized))
                yield return normalized;
        }
    }

    /// <summary>
    /// Builds one lane per target language, each with its own executor and scheduler, and combines
    /// them in a multi-target scheduler. Progress keys join language index and sentence id, so one
    /// sentence in two languages counts as two units. Only units submitted to the API count toward
    /// completion; the host's ready total is sentences times languages.
    /// </summary>
    private async Task StartMultiTargetStreamingAsync(
        IReadOnlyList<SentenceInfo> sentenceInfos,
        IReadOnlyList<string> targetLangs,
        string sourceLang,
        string chapterContentId,
        ViewportRange viewport,
        IReadOnlyDictionary<string, string> sourceSentenceMap,
        Dictionary<string, string[]> allTranslations,
        object translationSync,
        int? triggerVersion,
        CancellationToken ct,
        Func<int> readyCounter)
    {
        var apiTranslationIds = new HashSet<string>(StringComparer.Ordinal);
        var completedTranslationIds = new HashSet<string>(StringComparer.Ordinal);
        var lanes = new List<MultiTargetTranslationLane>(targetLangs.Count);

        for (var i = 0; i < targetLangs.Count; i++)
        {
            // A copy of the loop index, so each executor's callback keeps its own language index.
            var currentLangIndex = i;
            var targetLang = targetLangs[currentLangIndex];
            var currentExecutor = CreateTranslationExecutor(chapterContentId, sourceLang, targetLang);
            currentExecutor.OnApiSubmit = apiSentences => _ = HandleApiSubmitAsync(
                apiSentences
                    .Select(sentence => BuildTranslationProgressKey(currentLangIndex, sentence.Id))
                    .ToList(),
                triggerVersion,
                ct,
                translationSync,
                apiTranslationIds);

            lanes.Add(new MultiTargetTranslationLane(currentLangIndex, CreateScheduler(currentExecutor)));
        }

        // Clearing the single-target scheduler keeps HandleViewportChangedAsync and Cancel working
        // on this run only.
        _translationScheduler = null;
        _multiTargetTranslationScheduler = new MultiTargetTranslationScheduler(lanes);
        _multiTargetTranslationScheduler.Initialize(sentenceInfos.ToList());
        _multiTargetTranslationScheduler.OnSentenceReady = async (sentence, langIndex, translation) =>
        {
            try
            {
                var readyCount = readyCounter();

                string[] rowSnapshot;
                int translationCompleted;
                bool translationBatchComplete;
                lock (translationSync)
                {
                    allTranslations.TryGetValue(sentence.Id, out var previousRow);
                    // Each row has one slot per target language, and Merge fills this lane's slot
                    // in the previous row.
                    rowSnapshot = MultiTargetTranslationRow.Merge(previousRow, targetLangs.Count, langIndex, translation);
                    allTranslations[sentence.Id] = rowSnapshot;
                    var retainedSnapshot = allTranslations.ToDictionary(
                        kv => kv.Key,
                        kv => (string[])kv.Value.Clone(),
                        StringComparer.Ordinal);
                    UpdateRetainedSentenceTranslations(retainedSnapshot);
                    var completionId = BuildTranslationProgressKey(langIndex, sentence.Id);
                    // Sentences served without an API submission never enter apiTranslationIds, so
                    // they don't move the progress bar.
                    if (apiTranslationIds.Contains(completionId))
                        completedTranslationIds.Add(completionId);

                    translationCompleted = completedTranslationIds.Count;
                    // Example: 2 sentences in 2 languages all submitted gives Total 4. The fourth
                    // submitted completion sets the batch complete. Total 0 never completes,
                    // because nothing was submitted.
                    translationBatchComplete = TranslatingTotal > 0 && translationCompleted >= TranslatingTotal;
                }

                if (!CanDispatchTranslationUpdate(triggerVersion, ct))
                    return;

                TranslatingCompleted = translationCompleted;

                if (translationBatchComplete)
                {
                    IsTranslating = false;
                    TranslationDone = true;
                    ScheduleDoneIndicatorReset(triggerVersion, ct);
                }
                else
                {
                    IsTranslating = true;
                    TranslationDone = false;
                }

                await _host.RequestRefreshAsync();
                // Only the changed row is pushed. The ready count is compared with sentences ×
                // languages.
                await _host.PushParallelSentencesAsync(
                    new Dictionary<string, string[]> { [sentence.Id] = rowSnapshot },
                    readyCount,
                    sentenceInfos.Count * targetLangs.Count,
                    sourceSentenceMap,
                    triggerVersion);
            }
            catch (ObjectDisposedException)
            {
                // Host view was torn down (e.g. mode switch) while streaming sentences.
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SentencePush] ERROR: {ex.GetType().Name}: {ex.Message}");
            }
        };

        _multiTargetTranslationScheduler.OnError = (langIndex, ex) => _ = HandleTranslationErrorAsync(ex, triggerVersion, ct);

        await _multiTargetTranslationScheduler.OnViewportChangedAsync(viewport, _totalParagraphs);
    }

    /// <summary>
    /// Single-language variant. It creates one executor and scheduler, tracks API-submitted ids for
    /// progress, and pushes each finished sentence through the mode-2 content-view call or the
    /// mode-3 parallel call. Every translation row has exactly one element.
    /// </summary>
    private async Task StartSingleTargetStreamingAsync(
        IReadOnlyList<SentenceInfo> sentenceInfos,
        string targetLang,
        string sourceLang,
        string chapterContentId,
        ViewportRange viewport,
        int readingMode,
        IReadOnlyDictionary<string, string> sourceSentenceMap,
        Dictionary<string, string[]> allTranslations,
        object translationSync,
        int? triggerVersion,
        CancellationToken ct,
        Func<int> readyCounter)
    {
        var apiSentenceIds = new HashSet<string>(StringComparer.Ordinal);
        var executor = CreateTranslationExecutor(chapterContentId, sourceLang, targetLang);
        _multiTargetTranslationScheduler = null;
        _translationScheduler = CreateScheduler(executor);
        executor.OnApiSubmit = apiSentences => _ = HandleApiSubmitAsync(
            apiSentences.Select(sentence => sentence.Id).ToList(),
            triggerVersion,
            ct,
            translationSync,
            apiSentenceIds);
        // Initialize runs before the callbacks are attached. The first sentences can be produced
        // only once OnViewportChangedAsync is awaited at the end.
        _translationScheduler.Initialize(sentenceInfos.ToList());
        _translationScheduler.OnSentenceReady = async (sentence, translation) =>
        {
            try
            {
                var readyCount = readyCounter();
                var newlyTranslated = new Dictionary<string, string[]>
                {
                    [sentence.Id] = [translation]
                };

                lock (translationSync)
                {
                    allTranslations[sentence.Id] = [translation];
                    var retainedSnapshot = allTranslations.ToDictionary(
                        kv => kv.Key,
                        kv => (string[])kv.Value.Clone(),
                        StringComparer.Ordinal);
                    UpdateRetainedSentenceTranslations(retainedSnapshot);
                    if (apiSentenceIds.Contains(sentence.Id))
                        TranslatingCompleted = allTranslations.Keys.Count(id => apiSentenceIds.Contains(id));
                }

                if (!CanDispatchTranslationUpdate(triggerVersion, ct))
                    return;

                if (TranslatingTotal > 0 && TranslatingCompleted >= TranslatingTotal)
                {
                    IsTranslating = false;
                    TranslationDone = true;
                    ScheduleDoneIndicatorReset(triggerVersion, ct);
                }
                else
                {
                    IsTranslating = true;
                    TranslationDone = false;
                }

                await _host.RequestRefreshAsync();

                if (readingMode == 2)
                {
                    await _host.PushContentViewSentencesAsync(newlyTranslated, sourceSentenceMap);
                }
                else
                {
                    await _host.PushParallelSentencesAsync(
                        newlyTranslated,
                        readyCount,
                        sentenceInfos.Count,
                        sourceSentenceMap,
                        triggerVersion);
                }
            }
            catch (ObjectDisposedException)
            {
                // Host view was torn down (e.g. mode switch) while streaming sentences.
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SentencePush] ERROR: {ex.GetType().Name}: {ex.Message}");
            }
        };

        _translationScheduler.OnError = ex => _ = HandleTranslationErrorAsync(ex, triggerVersion, ct);
        await _translationScheduler.OnViewportChangedAsync(viewport, _totalParagraphs);
    }

    /// <summary>
    /// Collects submitted ids into a set shared across calls, so the total is the distinct count of
    /// everything submitted in this run. It also marks the run as translating and clears any
    /// earlier error.
    /// </summary>
    private async Task HandleApiSubmitAsync(
        IReadOnlyList<string> ids,
        int? triggerVersion,
        CancellationToken ct,
        object sync,
        HashSet<string> submittedIds)
    {
        if (!CanDispatchTranslationUpdate(triggerVersion, ct))
            return;

        int submittedCount;
        lock (sync)
        {
            foreach (var id in ids)
                submittedIds.Add(id);

            submittedCount = submittedIds.Count;
        }

        TranslatingTotal = submittedCount;
        if (TranslatingTotal <= 0)
            return;

        IsTranslating = true;
        TranslationDone = false;
        TranslationError = null;
        await _host.RequestRefreshAsync();
    }

    private async Task HandleTranslationErrorAsync(
        Exception ex,
        int? triggerVersion,
        CancellationToken ct)
    {
        if (!CanDispatchTranslationUpdate(triggerVersion, ct))
            return;

        TranslationError = BuildTranslationErrorMessage(ex);
        IsTranslating = false;
        await _host.RequestRefreshAsync();
    }

    /// <summary>
    /// Runs in the background. The wait ignores ct, and the flag is cleared only if this trigger
    /// may still dispatch. TranslationDone keeps GetProgressVisibilityClass in its fade-out state
    /// until then.
    /// </summary>
    private void ScheduleDoneIndicatorReset(int? triggerVersion, CancellationToken ct)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                if (_options.TranslationDoneIndicatorDelay > TimeSpan.Zero)
                    await Task.Delay(_options.TranslationDoneIndicatorDelay, CancellationToken.None);

                if (!CanDispatchTranslationUpdate(triggerVersion, ct))
                    return;

                TranslationDone = false;
                await _host.RequestRefreshAsync();
            }
            catch
            {
                // Ignore cancellation during soft-reset animation
            }
        });
    }

    private NlpTranslationExecutorAdapter CreateTranslationExecutor(
        string contentId,
        string sourceLang,
        string targetLang)
    {
        // A missing API key is passed as an empty string; endpoint and model are passed through as
        // configured.
        return new NlpTranslationExecutorAdapter(
            _translationCoordinator,
            contentId,
            sourceLang,
            targetLang,
            _config.AiApiKey ?? "",
            _config.AiEndpoint,
            _config.AiModel);
    }

    private static TranslationScheduler CreateScheduler(ITranslationExecutor executor)
    {
        // One lane setting per viewport priority: visible uses drain size 1 with no submit
        // debounce, nearby uses 2 with 20 ms, rest uses 0 with 20 ms.
        var options = new TranslationSchedulerOptions
        {
            Lanes = new Dictionary<int, TranslationSchedulerLaneOptions>
            {
                [ViewportPriorityGrouper.VisiblePriority] = new(DrainBatchSize: 1, ApiSubmitDebounceMs: 0),
                [ViewportPriorityGrouper.NearbyPriority] = new(DrainBatchSize: 2, ApiSubmitDebounceMs: 20),
                [ViewportPriorityGrouper.RestPriority] = new(DrainBatchSize: 0, ApiSubmitDebounceMs: 20)
            }
        };

        return new TranslationScheduler(executor, options);
    }

    /// <summary>
    /// Reduces each target to its primary subtag, keeping order and duplicates. For example,
    /// ["zh-CN", "ja-JP"] gives ["zh", "ja"], and ["zh-CN", "zh-TW"] gives ["zh", "zh"].
    /// </summary>
    private List<string> ResolveNormalizedTargetLanguages()
    {
        return _host.ResolveTargetLanguages()
            .Select(target => GetPrimarySubtag(target) ?? target)
            .ToList();
    }

    /// <summary>
    /// Text before the first dash: "pt-BR" gives "pt". A tag with no dash, or one starting with a
    /// dash, is returned whole.
    /// </summary>
    private static string? GetPrimarySubtag(string? lang)
    {
        if (string.IsNullOrWhiteSpace(lang))
            return null;

        var dash = lang.IndexOf('-');
        return dash <= 0 ? lang : lang[..dash];
    }

    private static bool IsCjkLanguage(string? lang)
    {
        if (string.IsNullOrWhiteSpace(lang))
            return false;

        var primary = GetPrimarySubtag(lang) ?? lang;
        return primary is "zh" or "ja" or "ko";
    }

    /// <summary>
    /// Counts CJK Unified Ideographs (U+4E00–U+9FFF), Hiragana and Katakana (U+3040–U+30FF) and
    /// Hangul syllables (U+AC00–U+D7AF). Fewer than 10 such characters give null.
    /// </summary>
    private static string? DetectCjkLanguage(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var cjkCount = 0;
        var kanaCount = 0;
        var hangulCount = 0;

        foreach (var c in text)
        {
            if (c >= '\u4E00' && c <= '\u9FFF')
                cjkCount++;
            else if (c >= '\u3040' && c <= '\u30FF')
                kanaCount++;
            else if (c >= '\uAC00' && c <= '\uD7AF')
                hangulCount++;
        }

        var total = cjkCount + kanaCount + hangulCount;
        if (total < 10)
            return null;

        // Kana is checked first. Example: 20 ideographs and 3 kana give total 23, and 3 ≥ 2.3, so
        // "ja". With 1 kana instead, 1 < 2.1, so the result is "zh".
        if (kanaCount > 0 && kanaCount >= total * 0.1)
            return "ja";
        if (hangulCount > 0 && hangulCount >= total * 0.1)
            return "ko";
        if (cjkCount > 0)
            return "zh";

        return null;
    }

    /// <summary>
    /// Innermost step first: block closing tags become line breaks, other tags become spaces,
    /// entities are decoded, horizontal whitespace collapses, blank lines merge, and spaces before
    /// punctuation are removed. For example, "&lt;p&gt;Hello &lt;b&gt;world&lt;/b&gt; .&lt;/p&gt;"
    /// becomes "Hello world.".
    /// </summary>
    private static string ExtractReadableText(string html)
    {
        return Regex.Replace(
            Regex.Replace(
                Regex.Replace(
                    WebUtility.HtmlDecode(
                        Regex.Replace(
                            Regex.Replace(html, @"</(h[1-6]|p|div|li|blockquote|figcaption|header|footer|section|article|tr)>", "\n", RegexOptions.IgnoreCase),
                            @"<[^>]+>",
                            " ")),
                    @"[^\S\n]+",
                    " "),
                @"\n\s*\n",
                "\n").Trim(),
            @"\s+([.!?,;:。！？，；：])",
            "$1");
    }

    /// <summary>
    /// Cuts after each terminal mark and keeps the mark; trailing text without one becomes the last
    /// sentence. For example, "Hi. How are you? Fine" gives "Hi.", "How are you?" and "Fine".
    /// </summary>
    private static List<string> SplitSentences(string text)
    {
        var sentences = new List<string>();
        var sb = new StringBuilder();
        foreach (var c in text)
        {
            sb.Append(c);
            if (c is '.' or '!' or '?' or '。' or '！' or '？')
            {
                var s = sb.ToString().Trim();
                if (s.Length > 0) sentences.Add(s);
                sb.Clear();
            }
        }
        var remaining = sb.ToString().Trim();
        if (remaining.Length > 0) sentences.Add(remaining);
        return sentences;
    }

    /// <summary>
    /// Cache key used both when executors are created and when RetranslateChapterAsync invalidates
    /// the coordinator cache. For example, book "b1", chapter 4 gives "b1::ch4::reader-tr-v2".
    /// </summary>
    private static string BuildContentId(string readerBookId, int chapterIndex) =>
        $"{readerBookId}::ch{chapterIndex}::reader-tr-v2";

    /// <summary>
    /// For example, lane 1 and sentence "s7" give "1:s7", so the same sentence in different lanes
    /// counts separately.
    /// </summary>
    private static string BuildTranslationProgressKey(int langIndex, string sentenceId) =>
        $"{langIndex}:{sentenceId}";

    /// <summary>
    /// Ids with no source text, or with blank source text, are dropped. Two ids with the same
    /// source text collapse to one entry, and the later one wins. null or empty input is returned
    /// unchanged.
    /// </summary>
    private static Dictionary<string, string[]>? RemapSentencesForContentView(
        Dictionary<string, string[]>? sentenceTranslations,
        IReadOnlyDictionary<string, string> sourceSentenceMap)
    {
        if (sentenceTranslations is null || sentenceTranslations.Count == 0)
            return sentenceTranslations;

        var remapped = new Dictionary<string, string[]>(StringComparer.Ordinal);
        foreach (var (sentenceId, translations) in sentenceTranslations)
        {
            if (!sourceSentenceMap.TryGetValue(sentenceId, out var sourceText) || string.IsNullOrWhiteSpace(sourceText))
                continue;

            remapped[sourceText] = (string[])translations.Clone();
        }

        return remapped;
    }

    /// <summary>
    /// The property names written here are the JSON keys hosts receive. words is typed object, so
    /// both the empty Dictionary&lt;string, object&gt; and word-result dictionaries can be passed.
    /// </summary>
    private static string SerializeResult(
        int mode,
        bool wordOverlay,
        string sourceLang,
        object words,
        Dictionary<string, string[]>? sentences,
        int targetLangCount)
    {
        return JsonSerializer.Serialize(new
        {
            mode,
            wordOverlay,
            sourceLang,
            words,
            sentences,
            targetLangCount
        });
    }

    /// <summary>
    /// Known TranslationException kinds map to fixed messages. Any other exception whose message
    /// mentions "timeout" gets the network message, and the rest are wrapped with their own
    /// message.
    /// </summary>
    private static string BuildTranslationErrorMessage(Exception ex)
    {
        var kind = (ex as TranslationException)?.Kind ?? "";
        return kind switch
        {
            "ApiKeyMissing" => "API Key not configured",
            "Unauthorized" => "API Key invalid, please check settings",
            "RateLimited" => "API rate limited, please try again later",
            _ when ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase) =>
                "API request timed out, please check network",
            _ => $"Translation failed: {ex.Message}"
        };
    }

    /// <summary>
    /// Takes runs of letters, lowercases them, keeps words of at least three letters, removes
    /// duplicates and keeps the first 40. Each gets a result built from the word itself.
    /// </summary>
    private static Dictionary<string, AnnotationWordResult> BuildDeterministicWordResults(string? text)
    {
        var results = new Dictionary<string, AnnotationWordResult>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(text))
            return results;

        var words = Regex.Matches(text, @"\p{L}+")
            .Select(match => match.Value.ToLowerInvariant())
            .Where(word => word.Length >= 3)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(40);

        foreach (var word in words)
        {
            results[word] = new AnnotationWordResult
            {
                Hw = word,
                Phonetic = "",
                Def = $"[E2E] {word}",
                FirstDef = $"[E2E] {word}",
                KrankKey = "green",
                Level = 0,
                RefId = word,
                IsPropNoun = false,
                FreqRank = 1
            };
        }

        return results;
    }

    /// <summary>
    /// Every sentence gets one entry per target, prefixed with the target in brackets. For example,
    /// targets ["zh", "ja"] and "Hi." give ["[zh] Hi.", "[ja] Hi."]. An empty target list still
    /// yields one "en" entry.
    /// </summary>
    private static Dictionary<string, string[]> BuildDeterministicSentenceTranslations(
        IReadOnlyList<SentenceInfo> sentenceInfos,
        IReadOnlyList<string> targetLangs)
    {
        var results = new Dictionary<string, string[]>(StringComparer.Ordinal);
        var targetCount = Math.Max(1, targetLangs.Count);

        foreach (var sentence in sentenceInfos)
        {
            var translations = new string[targetCount];
            for (var i = 0; i < targetCount; i++)
            {
                var target = i < targetLangs.Count ? targetLangs[i] : "en";
                translations[i] = $"[{target}] {sentence.Text}";
            }

            results[sentence.Id] = translations;
        }

        return results;
    }

    private sealed record WordTranslationScope(int Priority, string Text);

    /// <summary>
    /// The property names match the host's JSON keys exactly, which matters where it is
    /// deserialized without case-insensitive options.
    /// </summary>
    private sealed record ViewportRangeDto(int topParaIdx, int bottomParaIdx);

    /// <summary>
    /// Holds a word scheduler together with the settings captured when it started, so batch
    /// callbacks use them even after the host's modes change. SyncRoot guards Results and
    /// SentenceTranslations, which callbacks and snapshot readers touch concurrently.
    /// </summary>
    private sealed class WordAnnotationSession
    {
        public required WordAnnotationScheduler Scheduler { get; init; }
        public required Dictionary<string, AnnotationWordResult> Results { get; init; }
        public required int AnnotationTransportMode { get; init; }
        public required bool WordOverlay { get; init; }
        public required string SourceLang { get; init; }
        public required int TargetLangCount { get; init; }
        public required int TotalParagraphs { get; init; }
        public required int? TriggerVersion { get; init; }
        public required CancellationToken TriggerToken { get; init; }
        public Dictionary<string, string[]>? SentenceTranslations { get; set; }
        public object SyncRoot { get; } = new();
    }

    /// <summary>
    /// Adapts the annotation plugin to the word scheduler. The given paragraphs are joined with
    /// line breaks into one streaming request, and the languages are fixed at construction.
    /// </summary>
    private sealed class WorkflowWordAnnotationExecutor : IWordAnnotationExecutor
    {
        private readonly IReaderAnnotationPlugin _annotationPlugin;
        private readonly string _sourceLang;
        private readonly string _targetLang;

        public WorkflowWordAnnotationExecutor(
            IReaderAnnotationPlugin annotationPlugin,
            string sourceLang,
            string targetLang)
        {
            _annotationPlugin = annotationPlugin;
            _sourceLang = sourceLang;
            _targetLang = targetLang;
        }

        public Task AnnotateAsync(
            IReadOnlyList<ParagraphData> paragraphs,
            Func<Dictionary<string, AnnotationWordResult>, int, int, Task> onBatchReady,
            CancellationToken ct)
        {
            var text = string.Join(
                "\n",
                paragraphs
                    .Select(paragraph => paragraph.Text?.Trim())
                    .Where(paragraphText => !string.IsNullOrWhiteSpace(paragraphText)));

            // Paragraphs that are all blank complete immediately without calling the plugin.
            if (string.IsNullOrWhiteSpace(text))
                return Task.CompletedTask;

            return _annotationPlugin.TranslateWordsStreamingAsync(
                text,
                _sourceLang,
                _targetLang,
                onBatchReady,
                ct);
        }
    }
}
