namespace NxReader.NlpPlugins.ReadAloud;

/// <summary>朗读的单个句子。</summary>
public record SentenceInfo(int Index, string Text);
