/*
 * Drives read-aloud one sentence at a time. Start stores the list and launches a background loop
 * that, for each sentence, detects a language, asks the provider to speak it, and advances the
 * index when speaking finishes. Pause, Stop, skipping and language changes cancel the current
 * token source and stop the provider. Resume, skipping and language changes then start a fresh
 * loop on a new token from CurrentSentenceIndex. Every state change and every new sentence is
 * published through StateChanged, and Idle with a null sentence means playback ran out or failed.
 */
namespace NxReader.NlpPlugins.ReadAloud;

/// <summary>
/// 读报业务逻辑。自管理播放循环，通过 IReadAloudProvider 逐句播放。
/// </summary>
public class ReadAloudService : IReadAloudService
{
    private readonly IReadAloudProvider _provider;
    private IReadOnlyList<SentenceInfo> _sentences = [];
    private CancellationTokenSource? _cts;
    private string? _fallbackLanguage;
    private int _speed;

    public ReadAloudState State { get; private set; } = ReadAloudState.Idle;
    public int CurrentSentenceIndex { get; private set; }
    public SentenceInfo? CurrentSentence { get; private set; }
    public int TotalSentences => _sentences.Count;

    public event Action<ReadAloudStateChangedArgs>? StateChanged;

    public ReadAloudService(IReadAloudProvider provider)
    {
        _provider = provider;
    }

    public Task StartAsync(
        IReadOnlyList<SentenceInfo> sentences,
        string? fallbackLanguage = null,
        int speed = 0,
        int startIndex = 0)
    {
        // Clears any earlier session without raising events, so a new start never reports the old
        // sentence.
        StopInternal();

        if (sentences.Count == 0)
        {
            SetState(ReadAloudState.Idle);
            return Task.CompletedTask;
        }

        _sentences = sentences;
        _fallbackLanguage = fallbackLanguage;
        _speed = speed;
        // Out-of-range starts are pulled into the list: with 4 sentences, 10 becomes 3 and -2
        // becomes 0.
        CurrentSentenceIndex = Math.Clamp(startIndex, 0, sentences.Count - 1);
        CurrentSentence = _sentences[CurrentSentenceIndex];

        _cts = new CancellationTokenSource();
        SetState(ReadAloudState.Playing);
        // Not awaited: the method returns once the loop is started, and the loop reports progress
        // only through StateChanged.
        PlayLoopAsync(_cts.Token);
        return Task.CompletedTask;
    }

    public Task PauseAsync()
    {
        if (State != ReadAloudState.Playing) return Task.CompletedTask;

        // Cancelling before stopping the provider makes the loop break without incrementing the
        // index, so Resume replays the interrupted sentence from its start.
        _cts?.Cancel();
        _provider.Stop();
        SetState(ReadAloudState.Paused);
        return Task.CompletedTask;
    }

    public Task ResumeAsync()
    {
        if (State != ReadAloudState.Paused) return Task.CompletedTask;

        _cts = new CancellationTokenSource();
        CurrentSentence = _sentences[CurrentSentenceIndex];
        SetState(ReadAloudState.Playing);
        PlayLoopAsync(_cts.Token);
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        // 先通知 Idle（当前句仍在），以免被当作全部播完
        SetState(ReadAloudState.Idle);
        StopInternal();
        return Task.CompletedTask;
    }

    public Task NextSentenceAsync()
    {
        // Skipping also works from Paused and switches to Playing. At the last sentence (for Next)
        // or the first (for Previous) the call does nothing.
        if (State is not (ReadAloudState.Playing or ReadAloudState.Paused))
            return Task.CompletedTask;

        if (CurrentSentenceIndex < _sentences.Count - 1)
        {
            _cts?.Cancel();
            _provider.Stop();
            CurrentSentenceIndex++;
            CurrentSentence = _sentences[CurrentSentenceIndex];
            _cts = new CancellationTokenSource();
            SetState(ReadAloudState.Playing);
            PlayLoopAsync(_cts.Token);
        }

        return Task.CompletedTask;
    }

    public Task PreviousSentenceAsync()
    {
        if (State is not (ReadAloudState.Playing or ReadAloudState.Paused))
            return Task.CompletedTask;

        if (CurrentSentenceIndex > 0)
        {
            _cts?.Cancel();
            _provider.Stop();
            CurrentSentenceIndex--;
            CurrentSentence = _sentences[CurrentSentenceIndex];
            _cts = new CancellationTokenSource();
            SetState(ReadAloudState.Playing);
            PlayLoopAsync(_cts.Token);
        }

        return Task.CompletedTask;
    }

    public void SetSpeed(int speed)
    {
        // The loop reads this once per sentence, so the new speed applies from the next sentence
        // and the current one keeps its speed.
        _speed = speed;
    }

    public void SetLanguage(string? language)
    {
        // This is only the fallback; the detector still picks the language for any sentence whose
        // script it recognizes, such as kana or Cyrillic text.
        _fallbackLanguage = language;

        // 如果正在播放，重新开始当前句子
        if (State == ReadAloudState.Playing)
        {
            _cts?.Cancel();
            _provider.Stop();
            CurrentSentence = _sentences[CurrentSentenceIndex];
            _cts = new CancellationTokenSource();
            SetState(ReadAloudState.Playing);
            PlayLoopAsync(_cts.Token);
        }
    }

    // ——— 核心播放循环 ———

    private async Task PlayLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && CurrentSentenceIndex < _sentences.Count)
            {
                var sentence = _sentences[CurrentSentenceIndex];
                CurrentSentence = sentence;
                // State is still Playing here, so each sentence produces a Playing notification
                // that the plugin turns into a highlight.
                FireStateChanged();

                // Detected per sentence so mixed-language text can switch voices. Latin-only text
                // matches no rule and gets the fallback, which may be null.
                var lang = LanguageDetector.DetectLanguage(sentence.Text, _fallbackLanguage);
                await _provider.SpeakAsync(sentence.Text, lang, _speed, ct);

                // Checked before incrementing so a cancelled sentence stays current for Resume or
                // a restart.
                if (ct.IsCancellationRequested) break;

                // 播放完成，进入下一句
                CurrentSentenceIndex++;
            }

            // 全部播完
            if (!ct.IsCancellationRequested)
            {
                // Clearing the sentence before reporting Idle distinguishes this natural end from
                // StopAsync.
                CurrentSentence = null;
                SetState(ReadAloudState.Idle);
            }
        }
        catch (OperationCanceledException)
        {
            // 正常取消（Pause/Stop/NextSentence），不处理
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // 朗读设备出错：结束播放并通知
            CurrentSentence = null;
            SetState(ReadAloudState.Idle);
        }
    }

    private void StopInternal()
    {
        // Cancel comes before the provider stop so a loop woken by the stop sees the token
        // cancelled and exits without advancing or reporting Idle.
        _cts?.Cancel();
        _provider.Stop();
        _cts?.Dispose();
        _cts = null;
        CurrentSentence = null;
        // After this TotalSentences is 0 and the index is 0 until the next Start.
        _sentences = [];
        CurrentSentenceIndex = 0;
    }

    private void SetState(ReadAloudState state)
    {
        State = state;
        FireStateChanged();
    }

    private void FireStateChanged()
    {
        // Each call snapshots the current state, index and sentence into a new args record.
        StateChanged?.Invoke(new ReadAloudStateChangedArgs(
            State,
            CurrentSentenceIndex,
            CurrentSentence));
    }
}
