// Stand-in for NxReader.Core: the host's reading-mode rules, the one piece of host logic the plug-in calls.
using NxReader.Core.Models;

namespace NxReader.Core;

public static class ReaderModeState
{
    /// <summary>0 = off, 1 = word annotation, 2 = sentence (content view) translation, 3 = parallel translation.</summary>
    public static int GetReadingMode(ReaderEasyReadMode mode) => mode switch
    {
        ReaderEasyReadMode.Words => 1,
        ReaderEasyReadMode.Sentences or ReaderEasyReadMode.SentencesWithWords => 2,
        ReaderEasyReadMode.Parallel or ReaderEasyReadMode.ParallelWithWords => 3,
        _ => 0,
    };

    public static bool IsAssistedReadingEnabled(ReaderEasyReadMode mode) =>
        mode is ReaderEasyReadMode.Words or ReaderEasyReadMode.SentencesWithWords or ReaderEasyReadMode.ParallelWithWords;

    public static int GetAnnotationTransportMode(ReaderEasyReadMode mode) => GetReadingMode(mode);

    public static bool UsesWordOverlayTransport(ReaderEasyReadMode mode) =>
        IsAssistedReadingEnabled(mode) && GetReadingMode(mode) >= 2;
}
