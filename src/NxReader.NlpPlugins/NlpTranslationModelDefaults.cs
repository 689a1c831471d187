using System;
using System.Collections.Generic;

namespace NxReader.NlpPlugins;

/// <summary>
/// Centralized provider default model mapping.
/// This is the primary place to update "default model by provider".
/// </summary>
public static class NlpTranslationModelDefaults
{
    /// <summary>
    /// Keys match ignoring case, so "OpenAI" finds the "openai" entry.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ProviderDefaults =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // Add or change provider defaults here.
            ["openai"] = "gpt-4o-mini"
        };

    public static string GetProviderDefaultModel(string providerId)
    {
        // Checked first because TryGetValue throws on a null key; blank ids also return null.
        if (string.IsNullOrWhiteSpace(providerId))
        {
            return null;
        }

        // Unknown providers get null, not a fallback model.
        return ProviderDefaults.TryGetValue(providerId, out var value) ? value : null;
    }
}
