/*
 * Keeps a saved-word set and per-reference learning levels only in process memory, so all state is
 * lost when the instance goes away. Both classes trim and lowercase their keys before use, and
 * every method finishes synchronously and returns an already-completed task.
 */
using NxReader.Core.Contracts.Plugins;
using NxReader.Core.Models;

namespace NxReader.NlpPlugins;

public sealed class InMemoryWordbookPlugin : IReaderWordbookPlugin
{
    private readonly HashSet<string> _words = new(StringComparer.OrdinalIgnoreCase);

    public Task SaveWordAsync(string word, string bookId, CancellationToken ct = default)
    {
        _ = bookId;
        // Adding a word that is already present changes nothing, because the set holds one entry
        // per normalized word; bookId is not stored.
        _words.Add(Normalize(word));
        return Task.CompletedTask;
    }

    public Task<bool> IsWordSavedAsync(string word, CancellationToken ct = default)
        => Task.FromResult(_words.Contains(Normalize(word)));

    public Task RemoveWordAsync(string word, CancellationToken ct = default)
    {
        _words.Remove(Normalize(word));
        return Task.CompletedTask;
    }

    private static string Normalize(string word) => word.Trim().ToLowerInvariant();
}

public sealed class InMemoryWordLearningPlugin : IReaderWordLearningPlugin
{
    private readonly Dictionary<string, int> _levels = new(StringComparer.OrdinalIgnoreCase);

    public Task<ReaderWordProgressResult> MarkAsync(string refId, string krankKey, string bookId, CancellationToken ct = default)
    {
        _ = krankKey;
        _ = bookId;
        var key = Normalize(refId);
        // A reference not seen before leaves level at 0, so its first mark yields 1, reported as
        // Krank "K1"; repeated marks stop at 8, which gives "K8".
        _levels.TryGetValue(key, out var level);
        level = Math.Min(level + 1, 8);
        _levels[key] = level;
        return Task.FromResult(new ReaderWordProgressResult
        {
            Krank = $"K{level}",
            ReferenceId = refId
        });
    }

    public Task<ReaderWordProgressResult> AnswerAsync(string refId, string answer, string krankKey, string bookId, CancellationToken ct = default)
    {
        _ = krankKey;
        _ = bookId;
        var key = Normalize(refId);
        _levels.TryGetValue(key, out var level);
        // Only an answer equal to "pass" in any casing raises the level. Any other answer,
        // including null, lowers it by one down to 0, so a miss at level 3 gives "K2".
        if (string.Equals(answer, "pass", StringComparison.OrdinalIgnoreCase))
            level = Math.Min(level + 1, 8);
        else
            level = Math.Max(level - 1, 0);

        _levels[key] = level;
        return Task.FromResult(new ReaderWordProgressResult
        {
            Krank = $"K{level}",
            ReferenceId = refId
        });
    }

    private static string Normalize(string s) => s.Trim().ToLowerInvariant();
}
