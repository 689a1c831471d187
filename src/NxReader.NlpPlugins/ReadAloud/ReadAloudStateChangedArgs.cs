namespace NxReader.NlpPlugins.ReadAloud;

/// <summary>朗读状态变化通知。</summary>
public record ReadAloudStateChangedArgs(
    ReadAloudState State,
    int SentenceIndex,
    SentenceInfo? CurrentSentence);
