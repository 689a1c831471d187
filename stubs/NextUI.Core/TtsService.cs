// Stand-in for NextUI.Core: the platform's text-to-speech service. The device here is a stand-in that
// writes what it says and takes time in proportion to the text; StopSpeak ends the current speech at once.
namespace NextUI.Core.Services;

public interface ITtsService
{
    Task SpeakAsync(string text, string language, int speed);
    void StopSpeak();
}

public sealed class ConsoleTtsService(TextWriter? output = null, int millisecondsPerCharacter = 40) : ITtsService
{
    private readonly TextWriter _output = output ?? Console.Out;
    private CancellationTokenSource _speech = new();

    public async Task SpeakAsync(string text, string language, int speed)
    {
        var speech = new CancellationTokenSource();
        Interlocked.Exchange(ref _speech, speech).Cancel();
        _output.WriteLine($"[tts {language} speed={speed}] {text}");
        // speed 0 is normal; each step up or down makes speech 10% faster or slower.
        var duration = text.Length * millisecondsPerCharacter * 10 / Math.Max(1, 10 + speed);
        try
        {
            await Task.Delay(duration, speech.Token);
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void StopSpeak() => _speech.Cancel();
}
