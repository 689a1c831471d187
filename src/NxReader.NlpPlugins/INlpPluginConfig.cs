namespace NxReader.NlpPlugins;

/// <summary>
/// Settings the host hands to the NLP plugins (AI provider and the reader's languages).
/// </summary>
public interface INlpPluginConfig
{
    string? AiApiKey { get; }
    string? AiEndpoint { get; }
    string? AiModel { get; }
    string? AiProviderId { get; }
    string? NativeLanguage { get; }
    string? SecondLanguage { get; }
}
