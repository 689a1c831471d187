/*
 * Adapts the sentence-level read-aloud service to the reader view. It converts TtsSentence lists
 * into SentenceInfo records and forwards transport commands to the service. It turns the service's
 * StateChanged notifications into a highlight index or an end-of-playback signal. One-off text
 * skips the service and goes straight to the provider.
 */
using NxReader.Core.Contracts.Plugins;

namespace NxReader.NlpPlugins.ReadAloud;

/// <summary>
/// 纯 View 服务：只管对音频设备「说话」，不操作 ViewModel，不管阅读导航。
/// 由 NxReader 宿主注入 IReadAloudProvider（平台实现）。
/// </summary>
public sealed class ReadAloudPlugin : IReaderReadAloudPlugin
{
    private readonly IReadAloudService _service;
    private readonly IReadAloudProvider _provider;

    public ReadAloudPlugin(IReadAloudService service, IReadAloudProvider provider)
    {
        _service = service;
        _provider = provider;
        _service.StateChanged += OnServiceStateChanged;
    }

    public bool IsPlaying => _service.State == ReadAloudState.Playing;
    public bool IsPaused => _service.State == ReadAloudState.Paused;

    /// <summary>View 层订阅，通知 ViewModel 当前高亮句子。</summary>
    public event Action<int>? OnHighlightChanged;

    /// <summary>View 层订阅，通知 ViewModel 播报已全部完成。</summary>
    public event Action? OnPlaybackEnded;

    /// <summary>
    /// The plugin's parameters put startIndex before speed, while the service call below takes them
    /// by position as language, speed, startIndex.
    /// </summary>
    public async Task StartAsync(IReadOnlyList<TtsSentence> sentences, string? language = null, int startIndex = 0, int speed = 0)
    {
        var infos = sentences.Select(s => new SentenceInfo(s.Index, s.Text)).ToList();
        await _service.StartAsync(infos, language, speed, startIndex);
    }

    /// <summary>
    /// Speaks outside the service's sentence loop, at fixed speed 0 with no language detection and
    /// no state events, so no highlight or end signal follows.
    /// </summary>
    public Task SpeakTextAsync(string text, string? language = null, CancellationToken ct = default) =>
        _provider.SpeakAsync(text, language, 0, ct);

    public Task StopAsync() => _service.StopAsync();
    public Task PauseAsync() => _service.PauseAsync();
    public Task ResumeAsync() => _service.ResumeAsync();
    public void SetSpeed(int speed) => _service.SetSpeed(speed);

    private void OnServiceStateChanged(ReadAloudStateChangedArgs args)
    {
        switch (args.State)
        {
            case ReadAloudState.Playing:
                // The service raises Playing once per sentence as its loop advances, so each
                // spoken sentence produces one highlight.
                OnHighlightChanged?.Invoke(args.SentenceIndex);
                break;
            // A null sentence marks a natural end or a device error. StopAsync reports Idle while
            // the sentence is still set, so it does not count as ended. An empty StartAsync clears
            // the sentence first, so that case does count as ended.
            case ReadAloudState.Idle when args.CurrentSentence is null:
                OnPlaybackEnded?.Invoke();
                break;
        }
    }
}
