using System.Collections.Concurrent;
using IxvoRia.Api.Data;
using IxvoRia.Api.Drivers;
using IxvoRia.Api.Drivers.AsiAir;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services;

/// <summary>
/// Runs the live-telemetry loop (see <see cref="ITelescopeLiveConnection"/>) on any controller
/// whose driver has <see cref="ITelescopeDriver.LiveTelemetryAvailable"/> — a telescope with
/// its JSON-RPC server switched on or an ASIAIR connection. For each eligible controller there
/// is a persistent watcher (see <see cref="ReconcileAsync"/>) that keeps the connection running
/// as control state changes, and is torn down once the controller is no longer eligible.</summary>
public sealed class TelescopeLiveTelemetryService(
    IServiceScopeFactory scopeFactory,
    GuideStepBuffer guideBuffer,
    IGuidingTelemetrySink guidingSink,
    GuideStreamSubscriberRegistry guideStreamSubscribers,
    ITelescopeDriverRegistry driverRegistry,
    IAsiAirConnectionRegistry asiAirConnections,
    ITelescopeEventSink events,
    ILogger<TelescopeLiveTelemetryService> log) : BackgroundService
{
    /// <summary>How often the background task re-reads the controller-driven state sets.
    /// Short enough that a telescope change is picked up within a beat (a new or removed
    /// connection is the result of this tick); the per-controller cost is one indexed query
    /// plus a handful of in-memory driver lookups.</summary>
    private static readonly TimeSpan ReconcileInterval = TimeSpan.FromSeconds(10);

    private readonly ConcurrentDictionary<Guid, LiveConnectionEntry> _connections = new();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        log.LogInformation("Telescope live-telemetry service started");

        try
        {
            // A cancellation during this first wait ends the service before any connection exists,
            // so there is nothing to close.
            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken); // let API handlers prime first
        }
        catch (OperationCanceledException)
        {
            return;
        }
        await ReconcileAsync(stoppingToken, staggerStartup: true);

        using PeriodicTimer timer = new(ReconcileInterval);
        try
        {
            // Each reconcile is awaited before the next tick is waited for, so two ticks never run
            // at once; a slow pass only pushes back the next one.
            while (await timer.WaitForNextTickAsync(stoppingToken))
                await ReconcileAsync(stoppingToken, staggerStartup: false);
        }
        catch (OperationCanceledException)
        {
        }

        log.LogInformation("Telescope live-telemetry service stopping; closing {Count} connection(s)",
            _connections.Count);
        // Disposal of every connection starts at once and the dictionary is cleared straight
        // after, so nothing is added back while shutdown waits.
        List<Task> stops = _connections.Values.Select(e => e.Connection.DisposeAsync().AsTask()).ToList();
        _connections.Clear();
        // Shutdown waits at most 5 s for the connections to close; a timeout or a failed disposal
        // is swallowed so the service can still stop.
        try { await Task.WhenAll(stops).WaitAsync(TimeSpan.FromSeconds(5)); }
        catch { }
    }

    /// <summary>
    /// Brings the running connections in line with current config: starts a persistent watcher
    /// for every online JSON-RPC telescope that should have one, and stops watchers for any
    /// that are now ineligible. Driven by a timed background tick — see
    /// <see cref="ReconcileInterval"/>.
    /// </summary>
    /// <remarks>Takes its own DB scope each call so entity-context state (and the placeholder
    /// telescope creation in <see cref="IPhotoIngestionService"/>) never outlives a reconcile
    /// tick — this background service is a singleton, so a scope field would pin the db context
    /// for the whole process lifespan.</remarks>
    internal async Task ReconcileAsync(CancellationToken ct, bool staggerStartup)
    {
        List<ControllerRow> eligible;
        try
        {
            using (IServiceScope scope = scopeFactory.CreateScope())
            {
                IxvoRiaDbContext db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();

                // JSON-RPC telescopes and ASIAIR devices share this enabled flag — the
                // per-driver SupportsSmb / LiveTelemetryAvailable flags split them.
                eligible = await db.TelescopeControllers
                    .Where(c => c.IsOnline && c.JsonRpcEnabled && c.Type != TelescopeType.Unknown)
                    .Select(c => new ControllerRow(
                        c.Id, c.Name, c.IpAddress, c.Hostname, c.Type, c.JsonRpcPort,
                        // Resolve the live profile id (the controller's LastTelescopeId), falling
                        // back to the newest telescope on this controller, so the watcher knows
                        // where to write this telescope's guiding metrics.
                        db.Telescopes.Where(t => t.TelescopeControllerId == c.Id
                                                 && t.Id == c.LastTelescopeId)
                          .Select(t => (Guid?)t.Id).FirstOrDefault()
                        ?? db.Telescopes.Where(t => t.TelescopeControllerId == c.Id)
                          .OrderByDescending(t => t.CreatedAt)
                          .ThenBy(t => t.Id)
                          .Select(t => (Guid?)t.Id).FirstOrDefault()))
                    .ToListAsync(ct);
            }
        }
        catch (Exception ex)
        {
            // A failed read skips the whole tick, so connections that already exist are left
            // running until a later read succeeds.
            log.LogDebug(ex, "Live-telemetry reconcile: DB read failed; skipping tick");
            return;
        }

        // Pair with each controller's driver, keeping only those whose driver must maintain a
        // live (watcher-owned) connection.
        List<(ControllerRow Row, ITelescopeDriver Driver)> want = eligible
            .Select(w => (Row: w, Driver: driverRegistry.GetDriver(w.Type)))
            .Where(x => x.Driver.LiveTelemetryAvailable)
            .ToList();

        // Auto-create a placeholder telescope for a controller that has none, so the guide
        // metrics have a profile to be written against.
        List<(ControllerRow Row, ITelescopeDriver Driver)> resolved = [];
        foreach ((ControllerRow controller, ITelescopeDriver driver) in want)
        {
            ControllerRow row = controller;
            // A null TelescopeId means neither LastTelescopeId nor any telescope on this
            // controller matched in the query above.
            if (row.TelescopeId == null)
            {
                // SMB-capable drivers never get a placeholder here; such a controller is left
                // without a connection until it has a telescope of its own.
                if (driver.SupportsSmb)
                    continue;

                try
                {
                    using IServiceScope scope = scopeFactory.CreateScope();
                    IPhotoIngestionService ingestion = scope.ServiceProvider.GetRequiredService<IPhotoIngestionService>();
                    Guid placeholderId = await ingestion.EnsurePlaceholderTelescopeAsync(row.Id, ct);
                    // The record is copied with the new id rather than changed, so the row in
                    // eligible keeps its original null.
                    row = row with { TelescopeId = placeholderId };
                }
                catch (Exception ex)
                {
                    log.LogWarning(ex, "Live telemetry [{Name}]: could not create a placeholder telescope", row.Name);
                    // A failed placeholder leaves the controller out of want, so the stop loop
                    // below also tears down any connection it already has.
                    continue;
                }
            }
            resolved.Add((row, driver));
        }
        want = resolved;

        // Stop watchers for controllers that are no longer eligible.
        HashSet<Guid> wantedIds = want.Select(x => x.Row.Id).ToHashSet();
        // The keys are copied to a list first because StopConnectionAsync removes entries from the
        // dictionary during the loop.
        foreach (Guid id in _connections.Keys.ToList())
        {
            if (wantedIds.Contains(id)) continue;
            log.LogInformation("Live telemetry [{Controller}] stopping (no longer eligible)", id);
            await StopConnectionAsync(id);
        }

        // A controller can stay online across a telescope switch, so the wired telescope is
        // compared on every tick: if it differs, the connection is torn down and re-started
        // against the new telescope; if not, only the connection's host is kept current.
        int staggerIndex = 0;
        foreach ((ControllerRow row, ITelescopeDriver driver) in want)
        {
            // An IP address wins over the hostname; a blank or whitespace-only IP falls back to
            // Hostname, which may itself be blank and is handled below.
            string wantedHost = !string.IsNullOrWhiteSpace(row.IpAddress) ? row.IpAddress : row.Hostname;

            if (_connections.TryGetValue(row.Id, out LiveConnectionEntry? existing))
            {
                // When the telescope is unchanged the connection is kept and only its host is
                // refreshed, so an IP change does not force a reconnect.
                if (existing.TelescopeId == row.TelescopeId)
                {
                    if (!string.IsNullOrWhiteSpace(wantedHost))
                        existing.Connection.UpdateHost(wantedHost);
                    continue;
                }

                // Telescope id changed; tear down so the new connection picks up the new
                // profile on start.
                log.LogInformation(
                    "Live telemetry [{Name}] switching telescope from {PreviousTelescopeId} to {TelescopeId}",
                    row.Name, existing.TelescopeId, row.TelescopeId);

                // StopConnectionAsync clears guide state for the old telescope; the two calls
                // after it clear the new one, so both profiles start empty.
                await StopConnectionAsync(row.Id);
                // Drop any guide state already held for the new telescope so the fresh
                // connection starts clean.
                guideBuffer.Clear(row.TelescopeId!.Value);
                guidingSink.Reset(row.TelescopeId!.Value);
                await events.Publish("TelescopeLiveSourceChanged",
                    new TelescopeLiveSourceChangedEvent(row.Id, existing.TelescopeId, row.TelescopeId!.Value), ct);
            }

            if (string.IsNullOrWhiteSpace(wantedHost))
            {
                log.LogDebug("Live telemetry [{Name}] eligible but no host/IP; skipping", row.Name);
                continue;
            }

            // On startup every online controller becomes eligible at once; stagger by a brief
            // delay between connections so each has a chance to finish its first RPC handshake
            // before the next fires.
            if (staggerStartup && staggerIndex > 0)
            {
                try
                {
                    // The wait grows with the index, so it adds up: with four controllers the
                    // second waits 200 ms, the third 400 ms and the fourth 600 ms, 1.2 s in all.
                    await Task.Delay(TimeSpan.FromMilliseconds(200 * staggerIndex), ct);
                }
                catch (OperationCanceledException)
                {
                    // A cancelled startup returns at once, leaving the remaining controllers to
                    // the timed ticks, which end on the same token.
                    return;
                }
            }
            // The index counts only controllers that reach this point, so skipped ones add no
            // delay and the first connection never waits.
            staggerIndex++;

            // The created scope is never disposed; it is used only to resolve ILoggerFactory.
            ILoggerFactory loggerFactory = scopeFactory.CreateScope().ServiceProvider
                .GetRequiredService<ILoggerFactory>();
            // The category carries the controller name so each connection's log lines can be told
            // apart.
            ILogger connectionLogger = loggerFactory.CreateLogger(
                $"IxvoRia.Api.Services.TelescopeLiveTelemetry<{row.Name}>");
            LiveConnectionContext connectionCtx = new(
                row.TelescopeId!.Value, row.Name, wantedHost, row.ApiPort, row.Id,
                guidingSink, guideStreamSubscribers, scopeFactory, events, connectionLogger,
                new AsiAirLiveServices(asiAirConnections));

            ITelescopeLiveConnection connection = driver.CreateLiveConnection(connectionCtx);

            // Another reconcile pass may have registered this controller in the meantime —
            // don't overwrite its connection or leak a second watcher.
            if (_connections.TryAdd(row.Id,
                    new LiveConnectionEntry(connection, row.TelescopeId.Value)))
            {
                log.LogInformation("Live telemetry [{Name}] starting ({Driver}) → {Host}",
                    row.Name, driver.Type, wantedHost);
                // Start is called only after the entry is in the dictionary, so
                // StopConnectionAsync can always find a running connection.
                connection.Start();
            }
            else
            {
                _ = connection.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Tears down an existing connection and clears the guide state held for its telescope.
    /// </summary>
    private async Task StopConnectionAsync(Guid controllerId)
    {
        // When no entry is found, for example because another pass already removed it, the call
        // does nothing.
        if (!_connections.TryRemove(controllerId, out LiveConnectionEntry? entry))
            return;

        try
        {
            await entry.Connection.DisposeAsync();
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Live telemetry [{Controller}] could not close its previous connection",
                controllerId);
        }
        finally
        {
            // Guide state is cleared in the finally block, so it is reset even when disposal
            // throws.
            guideBuffer.Clear(entry.TelescopeId);
            guidingSink.Reset(entry.TelescopeId);
        }
    }

    /// <summary>
    /// Snapshot of the controller columns a live connection needs. Lets us pass identity
    /// across background-thread boundaries without dragging the DbContext along.
    /// </summary>
    private sealed record ControllerRow(
        Guid Id,
        string Name,
        string IpAddress,
        string Hostname,
        TelescopeType Type,
        int ApiPort,
        Guid? TelescopeId);

    /// <summary>
    /// One live connection and the profile its watcher writes guide metrics against. The
    /// profile is recorded so a profile switch (the same controller now plugged into a
    /// different telescope) can be detected and the stale connection torn down — its watcher
    /// otherwise keeps writing to the old profile and never starts against the new.
    /// </summary>
    private sealed record LiveConnectionEntry(
        ITelescopeLiveConnection Connection,
        Guid TelescopeId);
}
