/*
 * Supplies the host-level workflow seam with NLP translation workflows: each Create call builds a
 * new NlpTranslationWorkflow for the given host, sharing the annotation plugin, translation
 * coordinator and config injected once here.
 */
using NxReader.Core.Contracts;
using NxReader.Core.Contracts.Plugins;
using NxReader.NlpPlugins.Services.Translation;

namespace NxReader.NlpPlugins;

/// <summary>
/// Creates NLP implementations for the framework-level translation workflow seam.
/// </summary>
public sealed class NlpTranslationWorkflowFactory : IReaderTranslationWorkflowFactory
{
    private readonly IReaderAnnotationPlugin _readerAnnotationPlugin;
    private readonly NxNlp.Translation.TranslationCoordinator _translationCoordinator;
    private readonly INlpPluginConfig _config;

    public NlpTranslationWorkflowFactory(
        IReaderAnnotationPlugin readerAnnotationPlugin,
        NxNlp.Translation.TranslationCoordinator translationCoordinator,
        INlpPluginConfig config)
    {
        _readerAnnotationPlugin = readerAnnotationPlugin;
        _translationCoordinator = translationCoordinator;
        _config = config;
    }

    /// <summary>
    /// Every call returns a new workflow, one per host, while the three injected dependencies are
    /// the same objects across all of them.
    /// </summary>
    public IReaderTranslationWorkflow Create(IReaderTranslationHost host) =>
        new NlpTranslationWorkflow(
            host,
            _readerAnnotationPlugin,
            _translationCoordinator,
            _config,
            null);
}
