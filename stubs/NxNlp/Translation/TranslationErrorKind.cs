// Stand-in for NxNlp: the kinds of translation failure.
namespace NxNlp.Translation.Models;

public enum TranslationErrorKind
{
    Failed,
    ApiKeyMissing,
    Unauthorized,
    RateLimited,
}
