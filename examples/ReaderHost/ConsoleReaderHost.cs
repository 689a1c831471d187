// The host's reader view, for running the translation workflow: it serves one chapter's HTML, its paragraphs
// and a viewport as JSON, and prints every push and progress change the workflow makes.
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using NxReader.Core.Contracts.Plugins;
using NxReader.Core.Models;
using NxReader.Core.Services.Translation;

namespace ReaderHost;

/// <summary>
/// Implements the workflow's host interface over one fixed HTML chapter. The paragraph list is
/// computed once at construction, and the viewport is a settable range. Every push, reset, session
/// change and refresh request stamps an activity time, which WaitUntilIdleAsync polls.
/// </summary>
internal sealed class ConsoleReaderHost(
    string html, ReaderEasyReadMode mode, string sourceLanguage, IReadOnlyList<string> targetLanguages) : IReaderTranslationHost
{
    /// <summary>
    /// Serialized once because the HTML never changes for this host, so ReadParagraphTextsJsonAsync
    /// returns the same string every time. Each index is a position in the list from Paragraphs,
    /// e.g. [{"index":0,"text":"Hello world"},{"index":1,...}].
    /// </summary>
    private readonly string _paragraphJson = JsonSerializer.Serialize(Paragraphs(html).Select((text, index) => new { index, text }));
    private string _lastProgress = "";
    /// <summary>
    /// Holds UTC ticks of the last activity. It is touched only through Interlocked, so the 64-bit
    /// value stays whole while pushes and the WaitUntilIdleAsync loop run on different threads.
    /// </summary>
    private long _lastActivityTicks = DateTime.UtcNow.Ticks;

    public IReaderTranslationWorkflow? Workflow { get; set; }
    /// <summary>
    /// Starts with paragraphs 0 to 2 visible; the caller can move it before triggering the
    /// workflow.
    /// </summary>
    public ViewportRange Viewport { get; set; } = new(0, 2);

    /// <summary>The sentence translations shown, as the assisted-reading overlay takes them back.</summary>
    public Dictionary<string, string[]> ShownSentences { get; } = new(StringComparer.Ordinal);

    public ReaderEasyReadMode EasyReadMode { get; } = mode;
    public string ReaderBookId => "reader-host";
    public int CurrentChapterIndex => 0;
    public string SourceLanguage { get; set; } = sourceLanguage;
    /// <summary>
    /// Takes the first configured target language, so the list passed in must not be empty or every
    /// read of this property throws.
    /// </summary>
    public string TargetLanguage => targetLanguages[0];
    public ReaderChapterContent? Content { get; } = new() { HtmlContent = html };

    public IReadOnlyList<string> ResolveTargetLanguages() => targetLanguages;

    /// <summary>
    /// Collects p, h1, h2, h3 and li elements in document order. Each one's text is entity-decoded,
    /// every whitespace run is collapsed to one space, and empty results are dropped. For example,
    /// "&lt;p&gt;  Tom&amp;amp;\n Jerry &lt;/p&gt;" becomes "Tom&amp; Jerry".
    /// </summary>
    public static List<string> Paragraphs(string html)
    {
        var doc = new HtmlDocument();
        doc.LoadHtml(html);
        return doc.DocumentNode.Descendants()
            .Where(node => node.Name is "p" or "h1" or "h2" or "h3" or "li")
            .Select(node => Regex.Replace(WebUtility.HtmlDecode(node.InnerText), @"\s+", " ").Trim())
            .Where(text => text.Length > 0)
            .ToList();
    }

    public Task<string?> ReadViewportRangeJsonAsync() =>
        Task.FromResult<string?>(JsonSerializer.Serialize(new { topParaIdx = Viewport.TopParaIdx, bottomParaIdx = Viewport.BottomParaIdx }));

    public Task<string?> ReadParagraphTextsJsonAsync() =>
        Task.FromResult<string?>(_paragraphJson);

    /// <summary>
    /// The session version is only printed; this host keeps no session state.
    /// </summary>
    public Task SetParallelTranslationSessionAsync(int sessionVersion) => Print($"[session] parallel session {sessionVersion}");

    public Task RequestRefreshAsync()
    {
        // Touches before the null check, so a refresh counts as activity even before a workflow is
        // attached.
        Touch();
        if (Workflow is null)
            return Task.CompletedTask;
        var progress = $"[progress] translating={Workflow.IsTranslating} done={Workflow.TranslationDone} " +
            $"{Workflow.TranslatingCompleted}/{Workflow.TranslatingTotal} error={Workflow.TranslationError ?? "-"}";
        // A line such as "[progress] translating=True done=False 3/10 error=-" is printed only
        // when it differs from the last one printed, so repeated refreshes with unchanged counters
        // stay silent.
        if (progress == _lastProgress)
            return Task.CompletedTask;
        _lastProgress = progress;
        return Print(progress);
    }

    public Task PushAnnotationResultAsync(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // "words" must be present or GetProperty throws. Only the first five words are shown in
        // the sample, each with its Def string, or empty when Def is missing.
        var words = root.GetProperty("words").EnumerateObject().ToList();
        var sample = string.Join(", ", words.Take(5).Select(w => $"{w.Name}: {(w.Value.TryGetProperty("Def", out var def) ? def.GetString() : "")}"));
        var sentences = root.GetProperty("sentences");
        // A "sentences" value that is not an object counts as 0 rather than failing.
        var sentenceCount = sentences.ValueKind == JsonValueKind.Object ? sentences.EnumerateObject().Count() : 0;
        return Print($"[annotation] mode={root.GetProperty("mode")} wordOverlay={root.GetProperty("wordOverlay")} words={words.Count} ({sample}) sentences={sentenceCount}");
    }

    public Task ResetChapterTranslationsAsync()
    {
        // Also empties ShownSentences, so WaitUntilIdleAsync callers see only translations pushed
        // after the reset.
        ShownSentences.Clear();
        return Print("[reset] chapter translations cleared");
    }

    public Task PushContentViewSentencesAsync(Dictionary<string, string[]> translations, IReadOnlyDictionary<string, string> sourceSentences)
    {
        foreach (var (id, row) in translations)
        {
            // The content-view path keys ShownSentences by source sentence text, falling back to
            // the id when the map has no entry for it.
            var source = sourceSentences.GetValueOrDefault(id, id);
            ShownSentences[source] = row;
            Console.WriteLine($"[content view] {id}: {source} => {string.Join(" | ", row)}");
        }
        Touch();
        return Task.CompletedTask;
    }

    public Task PushParallelSentencesAsync(
        Dictionary<string, string[]> translations, int ready, int total,
        IReadOnlyDictionary<string, string> sourceSentences, int? sessionVersion)
    {
        foreach (var (id, row) in translations)
        {
            // Unlike the content-view path, parallel rows are keyed by sentence id, not by source
            // text.
            ShownSentences[id] = row;
            Console.WriteLine($"[parallel {ready}/{total} session={sessionVersion}] {id}: {sourceSentences.GetValueOrDefault(id, id)} => {string.Join(" | ", row)}");
        }
        Touch();
        return Task.CompletedTask;
    }

    /// <summary>Waits until the workflow has been quiet for a second and a half (at most a minute).</summary>
    public async Task WaitUntilIdleAsync()
    {
        // Polls every 100 ms while the workflow is translating or the last activity is under 1500
        // ms old, and gives up after one minute. For example, a final push at t=0 lets the loop
        // exit at about 1.5 to 1.6 s.
        var deadline = DateTime.UtcNow.AddMinutes(1);
        while (DateTime.UtcNow < deadline &&
               (Workflow?.IsTranslating == true || DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastActivityTicks) < TimeSpan.TicksPerMillisecond * 1500))
        {
            await Task.Delay(100);
        }
        // A last refresh prints the final progress line if it changed since the previous print.
        await RequestRefreshAsync();
    }

    /// <summary>
    /// Any print goes through here via Print, so console output alone keeps the idle wait going.
    /// </summary>
    private void Touch() => Interlocked.Exchange(ref _lastActivityTicks, DateTime.UtcNow.Ticks);

    private Task Print(string line)
    {
        Touch();
        Console.WriteLine(line);
        return Task.CompletedTask;
    }
}
