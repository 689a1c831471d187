/*
 * Registers the NLP reader plugins and the services they depend on. The infrastructure uses
 * TryAdd, so an earlier registration of the same service wins over these defaults. The plugins use
 * plain Add, so calling this method twice adds duplicate registrations. INlpPluginConfig is
 * resolved as required but is not registered here, so the host must add it first. The translator
 * factory falls back to a null logger factory when no ILoggerFactory is registered.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using NxNlp.Article;
using NxReader.Core.Contracts;
using NxReader.Core.Contracts.Plugins;
using NxReader.NlpPlugins.ReadAloud;
using NxNlp.Translation;
using NxNlp.Llm;

namespace NxReader.NlpPlugins;

public static class NlpPluginServiceCollectionExtensions
{
    public static IServiceCollection AddNxReaderNlpPlugins(this IServiceCollection services)
    {
        // Translation infrastructure
        services.TryAddSingleton<IWordTranslatorFactory>(sp =>
            new WordTranslatorFactory(sp.GetService<Microsoft.Extensions.Logging.ILoggerFactory>()
                ?? Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance));

        // When no HttpClient is registered, this factory creates its own, and so does the LLM
        // factory below, so the two would not share one.
        services.TryAddSingleton<TranslationCoordinator>(sp =>
            new TranslationCoordinator(
                sp.GetService<System.Net.Http.HttpClient>() ?? new System.Net.Http.HttpClient()));

        services.TryAddSingleton<ILlmQueryFactory>(sp =>
            new LlmQueryFactory(
                sp.GetService<System.Net.Http.HttpClient>() ?? new System.Net.Http.HttpClient()));

        // A singleton cache is shared by every scope. By contrast, plugins built with their
        // convenience constructors each get a cache of their own.
        services.TryAddSingleton<IWordLookupCache, MemoryWordLookupCache>();
        // WordLookupService is scoped but is given the singleton cache, so results cached in one
        // scope are visible in later scopes.
        services.TryAddScoped<WordLookupService>(sp =>
            new WordLookupService(
                sp.GetRequiredService<IWordTranslatorFactory>(),
                sp.GetServices<NxNlp.Lexicon.ILiteralLexicon>(),
                sp.GetRequiredService<IWordLookupCache>(),
                new WordLookupServiceOptions
                {
                    MaxWordsPerAiBatch = 1000
                }));

        // Plugins
        services.AddScoped<IReaderAnnotationPlugin>(sp =>
        {
            // Both plugins resolve the same scoped WordLookupService within a scope, so they also
            // share its cache.
            var wls = sp.GetRequiredService<WordLookupService>();
            var tc = sp.GetRequiredService<TranslationCoordinator>();
            var cfg = sp.GetRequiredService<INlpPluginConfig>();
            return new NlpAnnotationPlugin(wls, tc, cfg);
        });

        services.AddScoped<IReaderDictionaryPlugin>(sp =>
        {
            var wls = sp.GetRequiredService<WordLookupService>();
            var cfg = sp.GetRequiredService<INlpPluginConfig>();
            return new NlpDictionaryPlugin(wls, cfg);
        });

        // Registered as singletons, so one instance serves every scope for the container's
        // lifetime.
        services.AddSingleton<IReaderWordbookPlugin, InMemoryWordbookPlugin>();
        services.AddSingleton<IReaderWordLearningPlugin, InMemoryWordLearningPlugin>();
        services.AddScoped<IReaderTranslationWorkflowFactory, NlpTranslationWorkflowFactory>();
        services.AddScoped<IReaderDigestProvider, NlpDigestProvider>();
        services.AddScoped<IReadAloudService, ReadAloudService>();
        services.AddScoped<IReaderReadAloudPlugin, ReadAloudPlugin>();

        return services;
    }
}
