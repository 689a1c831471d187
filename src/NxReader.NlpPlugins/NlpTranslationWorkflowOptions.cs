namespace NxReader.NlpPlugins;

/// <summary>
/// Tuning options for NlpTranslationWorkflow.
/// </summary>
public sealed class NlpTranslationWorkflowOptions
{
    /// <summary>
    /// Default schedule is one 800 ms wait followed by seven 350 ms waits: eight polls spanning
    /// 3250 ms (800 + 7 × 350). Every options instance that keeps the default shares this list.
    /// </summary>
    private static readonly IReadOnlyList<TimeSpan> DefaultParagraphSnapshotPollDelays =
    [
        TimeSpan.FromMilliseconds(800),
        TimeSpan.FromMilliseconds(350),
        TimeSpan.FromMilliseconds(350),
        TimeSpan.FromMilliseconds(350),
        TimeSpan.FromMilliseconds(350),
        TimeSpan.FromMilliseconds(350),
        TimeSpan.FromMilliseconds(350),
        TimeSpan.FromMilliseconds(350),
    ];

    public IReadOnlyList<TimeSpan> ParagraphSnapshotPollDelays { get; init; } = DefaultParagraphSnapshotPollDelays;
    public TimeSpan InitialSentenceSettleDelay { get; init; } = TimeSpan.FromMilliseconds(500);
    public TimeSpan TranslationDoneIndicatorDelay { get; init; } = TimeSpan.FromMilliseconds(2500);

    /// <summary>
    /// When true, deterministic translations are used instead of the external translation API.
    /// Enabled when the app is launched with <c>NEXTUI_E2E_FAKE_TRANSLATION=1</c> or
    /// <c>NEXTUI_E2E_AUTO_SEED=1</c>.
    /// </summary>
    public bool DeterministicTranslationEnabled { get; init; } =
        string.Equals(Environment.GetEnvironmentVariable("NEXTUI_E2E_FAKE_TRANSLATION"), "1", StringComparison.Ordinal) ||
        string.Equals(Environment.GetEnvironmentVariable("NEXTUI_E2E_AUTO_SEED"), "1", StringComparison.Ordinal);
}
