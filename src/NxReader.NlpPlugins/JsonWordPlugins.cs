/*
 * Stores the saved-word set and per-reference learning levels as JSON files in a given directory.
 * Each file is read once into an in-memory cache, and the whole file is rewritten after each
 * change. Every public method takes the instance's one-slot semaphore, loads through the cache,
 * applies its change and persists before releasing it, so calls on the same instance run one at a
 * time. Levels are kept between 0 and 8 and are returned as "K" followed by the level.
 */
using System.Text.Json;
using NxReader.Core.Contracts.Plugins;
using NxReader.Core.Models;

namespace NxReader.NlpPlugins;

public sealed class JsonWordbookPlugin : IReaderWordbookPlugin
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _filePath;
    /// <summary>
    /// This stays null until the first LoadAsync call. After that it is the live set that every
    /// method reads and changes, and the file is not read again, so later edits made to the file
    /// from outside are not seen by this instance.
    /// </summary>
    private HashSet<string>? _cache;
    /// <summary>
    /// An initial and maximum count of 1 makes this a mutex that async callers await instead of
    /// blocking a thread.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonWordbookPlugin(string dataDir)
    {
        // Creates the directory if it is missing and does nothing if it exists, so later
        // File.Create calls only need to create the file itself.
        Directory.CreateDirectory(dataDir);
        _filePath = Path.Combine(dataDir, "wordbook.json");
    }

    public async Task SaveWordAsync(string word, string bookId, CancellationToken ct = default)
    {
        _ = bookId;
        await _gate.WaitAsync(ct);
        try
        {
            var words = await LoadAsync(ct);
            words.Add(Normalize(word));
            await PersistAsync(words, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> IsWordSavedAsync(string word, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var words = await LoadAsync(ct);
            return words.Contains(Normalize(word));
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RemoveWordAsync(string word, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var words = await LoadAsync(ct);
            // The file is rewritten only when a word was actually removed. Removing a word that is
            // absent leaves the file untouched.
            if (words.Remove(Normalize(word)))
                await PersistAsync(words, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<HashSet<string>> LoadAsync(CancellationToken ct)
    {
        if (_cache is not null)
            return _cache;

        // A missing file counts as an empty wordbook, and nothing is written until the first save.
        if (!File.Exists(_filePath))
        {
            _cache = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            return _cache;
        }

        await using var stream = File.OpenRead(_filePath);
        var words = await JsonSerializer.DeserializeAsync<List<string>>(stream, JsonOptions, ct);
        // A file holding JSON null deserializes to null and also yields an empty set. Entries that
        // differ only in case collapse into one.
        _cache = new HashSet<string>(words ?? [], StringComparer.OrdinalIgnoreCase);
        return _cache;
    }

    private async Task PersistAsync(HashSet<string> words, CancellationToken ct)
    {
        // File.Create truncates any existing file, so the whole set is written again as a JSON
        // array each time.
        await using var stream = File.Create(_filePath);
        await JsonSerializer.SerializeAsync(stream, words.ToList(), JsonOptions, ct);
    }

    private static string Normalize(string word) => word.Trim().ToLowerInvariant();
}

public sealed class JsonWordLearningPlugin : IReaderWordLearningPlugin
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _filePath;
    private Dictionary<string, int>? _cache;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonWordLearningPlugin(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        _filePath = Path.Combine(dataDir, "word-learning.json");
    }

    public async Task<ReaderWordProgressResult> MarkAsync(string refId, string krankKey, string bookId, CancellationToken ct = default)
    {
        _ = krankKey;
        _ = bookId;
        await _gate.WaitAsync(ct);
        try
        {
            var levels = await LoadAsync(ct);
            var key = Normalize(refId);
            levels.TryGetValue(key, out var level);
            // A missing key reads as 0, so the first mark stores 1. The levels are written to the
            // file before the result is returned.
            level = Math.Min(level + 1, 8);
            levels[key] = level;
            await PersistAsync(levels, ct);
            return new ReaderWordProgressResult { Krank = $"K{level}", ReferenceId = refId };
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<ReaderWordProgressResult> AnswerAsync(string refId, string answer, string krankKey, string bookId, CancellationToken ct = default)
    {
        _ = krankKey;
        _ = bookId;
        await _gate.WaitAsync(ct);
        try
        {
            var levels = await LoadAsync(ct);
            var key = Normalize(refId);
            levels.TryGetValue(key, out var level);
            // "pass" in any casing moves the level up one, to at most 8. Any other answer moves it
            // down one, to at least 0, so a wrong answer at 0 stays 0 but is still written out.
            if (string.Equals(answer, "pass", StringComparison.OrdinalIgnoreCase))
                level = Math.Min(level + 1, 8);
            else
                level = Math.Max(level - 1, 0);

            levels[key] = level;
            await PersistAsync(levels, ct);
            return new ReaderWordProgressResult { Krank = $"K{level}", ReferenceId = refId };
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<Dictionary<string, int>> LoadAsync(CancellationToken ct)
    {
        if (_cache is not null)
            return _cache;

        if (!File.Exists(_filePath))
        {
            _cache = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            return _cache;
        }

        await using var stream = File.OpenRead(_filePath);
        var levels = await JsonSerializer.DeserializeAsync<Dictionary<string, int>>(stream, JsonOptions, ct);
        // Rebuilding the dictionary adds the case-insensitive comparer, which the deserialized
        // dictionary does not have. Stored keys that differ only in case make this constructor
        // throw.
        _cache = new Dictionary<string, int>(levels ?? new Dictionary<string, int>(), StringComparer.OrdinalIgnoreCase);
        return _cache;
    }

    private async Task PersistAsync(Dictionary<string, int> levels, CancellationToken ct)
    {
        await using var stream = File.Create(_filePath);
        await JsonSerializer.SerializeAsync(stream, levels, JsonOptions, ct);
    }

    private static string Normalize(string s) => s.Trim().ToLowerInvariant();
}
