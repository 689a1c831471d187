// Stand-in for NxReader.Core: the translation types the host defines.
namespace NxReader.Core.Services.Translation;

public sealed class TranslationException(string kind, string message) : Exception(message)
{
    public string Kind { get; } = kind;
}

public sealed record ViewportRange(int TopParaIdx, int BottomParaIdx);
