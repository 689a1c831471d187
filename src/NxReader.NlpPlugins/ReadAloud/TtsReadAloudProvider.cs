/*
 * Bridges read-aloud calls to an ITtsService, keeping a speaking flag and mapping token
 * cancellation onto the service's StopSpeak.
 */
using NextUI.Core.Services;

namespace NxReader.NlpPlugins.ReadAloud;

/// <summary>
/// 委托给 NextUI 的 ITtsService 实现的 IReadAloudProvider。
/// Plugin 层不直接依赖平台原生 API。
/// </summary>
public class TtsReadAloudProvider : IReadAloudProvider
{
    private readonly ITtsService _tts;
    private volatile bool _isSpeaking;

    public TtsReadAloudProvider(ITtsService tts)
    {
        _tts = tts;
    }

    public bool IsSpeaking => _isSpeaking;

    public async Task SpeakAsync(string text, string? language, int speed, CancellationToken ct = default)
    {
        // An already cancelled call throws before anything is registered or spoken.
        ct.ThrowIfCancellationRequested();

        _isSpeaking = true;
        try
        {
            // 通过 CancellationToken.Register 桥接取消到平台 Stop
            await using var reg = ct.Register(() =>
            {
                _tts.StopSpeak();
                _isSpeaking = false;
            });

            // A null language defaults to en-US. The registration is disposed when this await
            // ends, so a later cancel of the same token no longer stops another utterance.
            await _tts.SpeakAsync(text, language ?? "en-US", speed);
        }
        finally
        {
            _isSpeaking = false;
        }
    }

    public void Stop()
    {
        _tts.StopSpeak();
        _isSpeaking = false;
    }
}
