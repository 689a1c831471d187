/*
 * Contracts for reading aloud sentence by sentence: a platform provider that speaks one text at a
 * language and speed and can stop, and a service that plays a sentence list from an index and
 * reports state changes.
 */
namespace NxReader.NlpPlugins.ReadAloud;

/// <summary>朗读状态。</summary>
public enum ReadAloudState
{
    Idle,
    Playing,
    Paused,
}

/// <summary>平台 TTS 提供者，由宿主注册（TtsReadAloudProvider 或 SilentTestReadAloudProvider）。</summary>
public interface IReadAloudProvider
{
    bool IsSpeaking { get; }
    Task SpeakAsync(string text, string? language, int speed, CancellationToken ct = default);
    void Stop();
}

/// <summary>逐句朗读服务。</summary>
public interface IReadAloudService
{
    ReadAloudState State { get; }
    event Action<ReadAloudStateChangedArgs>? StateChanged;
    Task StartAsync(IReadOnlyList<SentenceInfo> sentences, string? fallbackLanguage = null, int speed = 0, int startIndex = 0);
    Task PauseAsync();
    Task ResumeAsync();
    Task StopAsync();
    void SetSpeed(int speed);
}
