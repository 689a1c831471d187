/*
 * Simulates speech by waiting 30 seconds per call and ignores text, language and speed. A new call
 * or Stop ends the wait in progress.
 */
namespace NxReader.NlpPlugins.ReadAloud;

/// <summary>
/// 无声测试 TTS 提供者：覆盖宿主真实音频设备，便于无耳机做流程冒烟。
/// 单句播放约 30 秒（自动推进）；可通过 <see cref="Stop"/> 立即中断。
/// </summary>
public sealed class SilentTestReadAloudProvider : IReadAloudProvider, IDisposable
{
    private CancellationTokenSource? _speakCts;

    public bool IsSpeaking { get; private set; }

    public async Task SpeakAsync(string text, string? language, int speed, CancellationToken ct = default)
    {
        Stop();
        // Linked so that either the caller's token or Stop() ends the delay.
        var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _speakCts = linkedCts;
        IsSpeaking = true;

        try
        {
            // If the caller's own token was cancelled, the OperationCanceledException propagates;
            // only a Stop-triggered cancel returns normally.
            await Task.Delay(TimeSpan.FromSeconds(30), linkedCts.Token);
        }
        catch (OperationCanceledException) when (linkedCts.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // Stop() 主动打断：静默结束，不抛异常。
        }
        finally
        {
            // Stop() or a newer call may already have replaced the source, so only the call that
            // still owns it resets the shared fields.
            if (ReferenceEquals(_speakCts, linkedCts))
            {
                _speakCts = null;
                IsSpeaking = false;
            }
            linkedCts.Dispose();
        }
    }

    public void Stop()
    {
        IsSpeaking = false;
        _speakCts?.Cancel();
        _speakCts = null;
    }

    public void Dispose() => Stop();
}
