/*
 * Keeps flag values in a thread-safe, ordinal-keyed dictionary, which callers read with TryGet or
 * Snapshot and change with Set or ReplaceAll. LoadAsync merges the JSON file at the configured
 * path into that dictionary. SaveAsync writes a copy back to the file, so in-memory changes reach
 * disk only when it is called. Saves run one at a time under a one-slot semaphore, and each writes
 * a temporary file that is then moved over the target. An empty path keeps the cache memory-only,
 * and IO or JSON failures of the listed kinds are logged instead of thrown.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace IxvoRia.FeatureFlags;

/// <summary>Disk-backed cache of evaluated flag values.</summary>
public sealed class FeatureFlagCache
{
    private readonly IOptions<FeatureFlagOptions> _options;
    private readonly ILogger<FeatureFlagCache> _logger;
    /// <summary>
    /// Ordinal comparison means names that differ only in case are separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _values;
    /// <summary>
    /// Only SaveAsync takes this lock; reads, Set and ReplaceAll do not wait on it.
    /// </summary>
    private readonly SemaphoreSlim _writeLock;

    public FeatureFlagCache(IOptions<FeatureFlagOptions> options, ILogger<FeatureFlagCache> logger)
    {
        _options = options;
        _logger = logger;
        _values = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);
        _writeLock = new SemaphoreSlim(initialCount: 1, maxCount: 1);
    }

    /// <summary>
    /// A missing name returns false, with value left at false.
    /// </summary>
    public bool TryGet(string name, out bool value) => _values.TryGetValue(name, out value);

    public void Set(string name, bool value) => _values[name] = value;

    /// <summary>
    /// Names absent from values are removed from the cache, not kept.
    /// </summary>
    public void ReplaceAll(IReadOnlyDictionary<string, bool> values)
    {
        _values.Clear();
        foreach (var (name, value) in values)
        {
            _values[name] = value;
        }
    }

    /// <summary>
    /// Returns a new dictionary, so later Set or ReplaceAll calls do not change what the caller
    /// holds.
    /// </summary>
    public IReadOnlyDictionary<string, bool> Snapshot() => new Dictionary<string, bool>(_values);

    public async Task LoadAsync(CancellationToken ct)
    {
        var path = _options.Value.CacheFilePath;
        // A missing file leaves the cache as it is and logs nothing.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return;
        }

        try
        {
            await using var stream = File.OpenRead(path);
            var entries = await JsonSerializer.DeserializeAsync<Dictionary<string, bool>>(stream, cancellationToken: ct);
            // A file holding the JSON literal null deserializes to null.
            if (entries is null)
            {
                return;
            }

            // Merges over existing values: a name already in memory but absent from the file keeps
            // its value.
            foreach (var (name, value) in entries)
            {
                _values[name] = value;
            }

            _logger.LogInformation("FeatureFlags: loaded {Count} cached flag(s) from {Path}", entries.Count, path);
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // Other exceptions, such as cancellation, reach the caller.
            _logger.LogWarning(ex, "FeatureFlags: cache file at {Path} is unreadable; starting empty", path);
        }
    }

    public async Task SaveAsync(CancellationToken ct)
    {
        var path = _options.Value.CacheFilePath;
        if (string.IsNullOrEmpty(path))
        {
            _logger.LogWarning("FeatureFlags: CacheFilePath is not configured; skipping disk persistence");
            return;
        }

        // If ct cancels here, the exception is thrown before the try, so Release runs only once
        // the slot is held.
        await _writeLock.WaitAsync(ct);
        try
        {
            // For a bare file name like flags.json this is empty, no directory is created, and the
            // file lands in the current directory.
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var snapshot = new Dictionary<string, bool>(_values);
            // For example, cache/flags.json is first written as cache/flags.json.tmp; the target
            // is replaced only after the whole JSON has been written.
            var tmpPath = path + ".tmp";
            await using (var stream = File.Create(tmpPath))
            {
                await JsonSerializer.SerializeAsync(stream, snapshot, new JsonSerializerOptions { WriteIndented = true }, ct);
            }

            File.Move(tmpPath, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // JsonException and cancellation are not caught here; they reach the caller after the
            // finally releases the lock.
            _logger.LogWarning(ex, "FeatureFlags: failed to persist cache to {Path}", path);
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
