/*
 * Runs as a hosted background task that loads the disk cache, waits until the license provider
 * reports a valid license with a non-empty key, bulk-fetches every flag once, and then completes
 * StartupCompleted. A single-flag lookup checks static overrides, then the cache, then the set of
 * names the server answered 404 for, and finally makes one network call per name that concurrent
 * callers share. Both network paths post to the licensing server with the license key in a header,
 * write the results into the shared FeatureFlagCache, and persist it. Most HTTP and network
 * failures return false or the current cache snapshot instead of throwing. Snapshot merges
 * overrides over the cache without network access.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace IxvoRia.FeatureFlags;

internal sealed class FeatureFlagService : BackgroundService, IFeatureFlagService
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly IOptions<FeatureFlagOptions> _options;
    private readonly ILicenseKeyProvider _licenseKeyProvider;
    private readonly FeatureFlagCache _cache;
    private readonly ILogger<FeatureFlagService> _logger;

    /// <summary>
    /// Keyed by flag name; ExecutionAndPublication lets concurrent callers for the same name await
    /// one FetchSingleAsync task.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<bool>>> _inFlight;
    /// <summary>
    /// RunContinuationsAsynchronously stops awaiters' continuations from running inline on the
    /// background task when the result is set.
    /// </summary>
    private readonly TaskCompletionSource _startupCompleted;

    // Negative cache for unknown flag names: once the server returns 404 we
    // stop asking again for the rest of the process lifetime.
    private readonly HashSet<string> _knownUnknownFlags;
    /// <summary>
    /// HashSet is not thread-safe, so the read in EvaluateFeatureFlagAsync and the write in
    /// FetchSingleAsync both take this lock.
    /// </summary>
    private readonly object _knownUnknownLock;

    public FeatureFlagService(
        IHttpClientFactory httpFactory,
        IOptions<FeatureFlagOptions> options,
        ILicenseKeyProvider licenseKeyProvider,
        FeatureFlagCache cache,
        ILogger<FeatureFlagService> logger)
    {
        _httpFactory = httpFactory;
        _options = options;
        _licenseKeyProvider = licenseKeyProvider;
        _cache = cache;
        _logger = logger;

        _inFlight = new ConcurrentDictionary<string, Lazy<Task<bool>>>();
        _startupCompleted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _knownUnknownFlags = new HashSet<string>(StringComparer.Ordinal);
        _knownUnknownLock = new object();
    }

    public IReadOnlyDictionary<string, bool> Snapshot
    {
        get
        {
            // Overrides replace cached values: cached {a:true} with overrides {a:false, b:true}
            // yields {a:false, b:true}. With no overrides, the cache copy is returned as is.
            var overrides = _options.Value.Overrides;
            var cached = _cache.Snapshot();
            if (overrides.Count == 0)
            {
                return cached;
            }

            var merged = new Dictionary<string, bool>(cached);
            foreach (var (name, value) in overrides)
            {
                merged[name] = value;
            }

            return merged;
        }
    }

    public Task StartupCompleted => _startupCompleted.Task;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await _cache.LoadAsync(stoppingToken);

            // Only logged; overrides stay in options and are consulted on each call, not copied
            // into the cache.
            foreach (var (name, value) in _options.Value.Overrides)
            {
                _logger.LogInformation("FeatureFlags: override active — {Name} = {Value} (wins over server values)", name, value);
            }

            // Clamped to at least 1 second, so a zero or negative setting cannot make the loop
            // spin without waiting.
            var pollInterval = TimeSpan.FromSeconds(Math.Max(1, _options.Value.StartupPollIntervalSeconds));
            var startedWaiting = DateTimeOffset.UtcNow;
            var loggedSlowWait = false;

            while (!stoppingToken.IsCancellationRequested)
            {
                // Checked before the first delay, so an already-activated license proceeds at
                // once.
                if (_licenseKeyProvider.IsLicenseValid && !string.IsNullOrEmpty(_licenseKeyProvider.CurrentLicenseKey))
                {
                    break;
                }

                var waited = DateTimeOffset.UtcNow - startedWaiting;
                // The message is logged once, on the first check that finds more than 60 seconds
                // have passed.
                if (!loggedSlowWait && waited > TimeSpan.FromSeconds(60))
                {
                    _logger.LogInformation("FeatureFlags: still waiting for license activation after {Seconds:N0}s", waited.TotalSeconds);
                    loggedSlowWait = true;
                }

                // On shutdown, Delay throws OperationCanceledException, which the outer filtered
                // catch handles.
                await Task.Delay(pollInterval, stoppingToken);
            }

            // If the host is shutting down we do not want to fall through and fire
            // a bulk evaluate against a stopping host — let the outer catch route
            // the cancellation to TrySetCanceled.
            stoppingToken.ThrowIfCancellationRequested();

            try
            {
                // EvaluateAllFeatureFlagsAsync handles most failures itself. This catch covers the
                // rest, such as a malformed response body, so startup still completes.
                await EvaluateAllFeatureFlagsAsync(stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "FeatureFlags: startup evaluation failed; serving cached values from disk");
            }

            // Try variants do not throw if the source has already completed.
            _startupCompleted.TrySetResult();
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Shutting down before we even reached "ready" — surface the cancellation
            // rather than misreporting cached values as a successful startup.
            _startupCompleted.TrySetCanceled(stoppingToken);
        }
        catch (Exception ex)
        {
            // Reached for failures outside the inner try, such as a LoadAsync exception of a kind
            // it does not handle. Startup is still marked complete so awaiters are not blocked.
            _logger.LogWarning(ex, "FeatureFlags: startup cache load failed; serving an empty snapshot");
            _startupCompleted.TrySetResult();
        }
    }

    public async Task<bool> EvaluateFeatureFlagAsync(string name, CancellationToken ct = default)
    {
        // Blank names return false without touching the cache or the network.
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        if (_options.Value.Overrides.TryGetValue(name, out var overridden))
        {
            return overridden;
        }

        if (_cache.TryGet(name, out var cached))
        {
            return cached;
        }

        // Checked after the cache because a 404'd name is never cached; only this set stops
        // repeated requests for it.
        lock (_knownUnknownLock)
        {
            if (_knownUnknownFlags.Contains(name))
            {
                return false;
            }
        }

        // Hold the Lazy locally so that the shared instance is available even
        // if a concurrent caller has already started querying the server for this name.
        var lazy = _inFlight.GetOrAdd(name, key =>
            new Lazy<Task<bool>>(() => FetchSingleAsync(key, ct), LazyThreadSafetyMode.ExecutionAndPublication));

        // The shared fetch uses the token of whichever caller's Lazy was stored. Each waiter
        // removes the entry when it finishes, so a call arriving after the first removal starts a
        // new fetch if the cache still misses.
        try
        {
            return await lazy.Value;
        }
        finally
        {
            // Remove the entry so a later retry can fire a fresh network call
            // once the server is reachable — otherwise a failed Lazy would be
            // sticky for the whole process lifetime.
            _inFlight.TryRemove(name, out _);
        }
    }

    public async Task<IReadOnlyDictionary<string, bool>> EvaluateAllFeatureFlagsAsync(CancellationToken ct = default)
    {
        var serverUrl = _options.Value.LicensingServerUrl;
        var licenseKey = _licenseKeyProvider.CurrentLicenseKey;

        // Without a URL or key, the current cache is returned and no request is sent.
        if (string.IsNullOrEmpty(serverUrl) || string.IsNullOrEmpty(licenseKey))
        {
            _logger.LogWarning("FeatureFlags: cannot fetch — licensing URL or license key missing");
            return _cache.Snapshot();
        }

        // A new client per call carries its own timeout; a setting of 0 becomes 1 second.
        using var client = _httpFactory.CreateClient();
        client.Timeout = TimeSpan.FromSeconds(Math.Max(1, _options.Value.RequestTimeoutSeconds));

        // Trimming makes a base URL with or without a trailing slash produce the same endpoint.
        var endpoint = serverUrl!.TrimEnd('/') + "/api/feature-flags/evaluate-all";
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        request.Headers.Add("X-License-Key", licenseKey);

        try
        {
            using var response = await client.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "FeatureFlags: evaluate-all returned HTTP {StatusCode}; keeping disk cache",
                    (int)response.StatusCode);
                return _cache.Snapshot();
            }

            var body = await response.Content.ReadFromJsonAsync<EvaluateAllFlagsResponse>(ct);
            if (body is null)
            {
                _logger.LogWarning("FeatureFlags: evaluate-all returned an empty body");
                return _cache.Snapshot();
            }

            // Cached names the server omitted are dropped, and SaveAsync then writes exactly the
            // server's set to disk.
            _cache.ReplaceAll(body.Flags);
            await _cache.SaveAsync(ct);
            _logger.LogInformation("FeatureFlags: bulk-evaluated {Count} flag(s) from licensing server", body.Flags.Count);
            // Returns the cache alone, without the override merge that the Snapshot property
            // applies.
            return _cache.Snapshot();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // Timeouts surface as TaskCanceledException. A JsonException from parsing the body is
            // not caught here and reaches the caller.
            _logger.LogWarning(ex, "FeatureFlags: licensing server unreachable; serving cached values");
            return _cache.Snapshot();
        }
    }

    private async Task<bool> FetchSingleAsync(string name, CancellationToken ct)
    {
        var serverUrl = _options.Value.LicensingServerUrl;
        var licenseKey = _licenseKeyProvider.CurrentLicenseKey;

        // Returns false without recording the name as unknown, so a later call tries again.
        if (string.IsNullOrEmpty(serverUrl) || string.IsNullOrEmpty(licenseKey))
        {
            return false;
        }

        using var client = _httpFactory.CreateClient();
        client.Timeout = TimeSpan.FromSeconds(Math.Max(1, _options.Value.RequestTimeoutSeconds));

        var endpoint = serverUrl!.TrimEnd('/') + "/api/feature-flags/evaluate";
        // JsonContent uses web serializer defaults, so the body is sent as {"name": ...}.
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(new EvaluateFlagRequest(name)),
        };
        request.Headers.Add("X-License-Key", licenseKey);

        try
        {
            using var response = await client.SendAsync(request, ct);
            // A 404 records the name, so every later EvaluateFeatureFlagAsync call for it returns
            // false with no request for the life of the process.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                lock (_knownUnknownLock)
                {
                    _knownUnknownFlags.Add(name);
                }

                _logger.LogInformation("FeatureFlags: flag '{Name}' is not configured on the licensing server", name);
                return false;
            }

            // Other failing statuses are not recorded, so the next lookup retries.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("FeatureFlags: evaluate '{Name}' returned HTTP {StatusCode}", name, (int)response.StatusCode);
                return false;
            }

            var body = await response.Content.ReadFromJsonAsync<EvaluateFlagResponse>(ct);
            if (body is null)
            {
                return false;
            }

            // Stored under the name the server returns, while the caller still receives
            // body.Enabled.
            _cache.Set(body.Name, body.Enabled);
            await _cache.SaveAsync(ct);
            return body.Enabled;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // Nothing is cached or recorded, so the next lookup for this name sends a fresh
            // request.
            _logger.LogWarning(ex, "FeatureFlags: evaluate '{Name}' failed", name);
            return false;
        }
    }
}
