namespace NxReader.NlpPlugins.Services.Translation;

/// <summary>
/// Hands out one lease per translation trigger; a new trigger cancels the previous one.
/// </summary>
public sealed class TranslationTriggerGate
{
    private readonly object _sync = new();
    private CancellationTokenSource? _current;
    private int _version;

    public TranslationTriggerLease Begin()
    {
        lock (_sync)
        {
            _current?.Cancel();
            _current = new CancellationTokenSource();
            return new TranslationTriggerLease(++_version, _current.Token);
        }
    }

    /// <summary>True when <paramref name="version"/> is the newest lease and it was not cancelled.</summary>
    public bool IsCurrent(int version)
    {
        lock (_sync)
        {
            return version == _version && _current is { IsCancellationRequested: false };
        }
    }

    public void CancelCurrent()
    {
        lock (_sync)
        {
            _current?.Cancel();
        }
    }

    public bool AllowsDispatch(int version, CancellationToken ct) => !ct.IsCancellationRequested && IsCurrent(version);
}

public readonly record struct TranslationTriggerLease(int Version, CancellationToken Token);

/// <summary>
/// Decides whether a translation pass starts sentence translation.
/// </summary>
public static class SentenceTranslationRequestGate
{
    /// <summary>
    /// Only a chapter trigger starts it: reading mode 2 on the content-view path,
    /// reading mode 3 once a paragraph snapshot is pending.
    /// </summary>
    public static bool ShouldStartSentenceTranslation(
        bool usesContentViewPath,
        int readingMode,
        int? triggerVersion,
        string? pendingParagraphJson)
    {
        if (!triggerVersion.HasValue)
            return false;

        return readingMode switch
        {
            2 => usesContentViewPath,
            3 => !string.IsNullOrWhiteSpace(pendingParagraphJson),
            _ => false,
        };
    }
}
