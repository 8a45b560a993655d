/*
 * Takes a guider-port lease on a shared ASIAIR controller connection and, once started, runs a
 * background probe that asks the mount for its latitude and longitude. The probe tries
 * scope_get_info first, falls back to scope_get_location, and publishes one TelescopeSiteDetected
 * event for the first usable pair. On any failure it waits a minute and retries until cancelled.
 * Host changes go to the registry by controller id, not through the lease.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.AsiAir;

public sealed class AsiAirLiveConnection : ITelescopeLiveConnection, IAsyncDisposable
{
    private readonly AsiAirConnectionLease _guider;
    private readonly IAsiAirConnectionRegistry _connections;
    private readonly Guid _controllerId;
    private readonly LiveConnectionContext _ctx;
    private readonly CancellationTokenSource _cts = new();
    private Task? _siteTask;

    public AsiAirLiveConnection(LiveConnectionContext ctx)
    {
        _ctx = ctx;
        TelescopeId = ctx.TelescopeId;
        _controllerId = ctx.ControllerId;
        _connections = ctx.AsiAir?.Connections
            ?? throw new InvalidOperationException("An AsiAir live connection needs the AsiAir services on the context.");
        // The lease is taken here, so it is held from construction until DisposeAsync, even if
        // Start is never called.
        _guider = _connections.Acquire(ctx.ControllerId, AsiAirPorts.Guider, ctx.TelescopeId, ctx.TelescopeName, ctx.Host);
    }

    public Guid TelescopeId { get; }

    public void UpdateHost(string host) => _connections.UpdateHost(_controllerId, host);

    public void Start()
    {
        // The ??= means a second Start reuses the running probe instead of launching another.
        _siteTask ??= Task.Run(() => DetectSiteUntilAvailableAsync(_cts.Token));
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            _cts.Cancel();
        }
        catch
        {
            // Already disposing.
        }

        if (_siteTask is not null)
        {
            // The wait is bounded: if the probe has not ended within 3 s, disposal goes on and
            // releases the lease anyway, and probe errors are swallowed.
            try { await _siteTask.WaitAsync(TimeSpan.FromSeconds(3)); } catch { }
        }

        await _guider.DisposeAsync();
        _cts.Dispose();
    }

    private async Task DetectSiteUntilAvailableAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Both calls pass maxAttempts 1 and a 10 s timeout, so the connection's
            // reconnect-and-retry is skipped and failures fall to the one-minute retry below.
            try
            {
                // Try the mount info first, then fall back to the explicit location query.
                if (!TryParseScopeInfo(await _guider.Connection.CallAsync(
                        "scope_get_info", null, ct, 10_000, maxAttempts: 1),
                    out var latitude, out var longitude)
                    || !IsUsableSite(latitude, longitude))
                {
                    // The fallback runs both when the info reply lacks Lat/Lon and when they parse
                    // but are unusable, e.g. Lat 0, Lon 0.
                    if (!TryParseScopeLocation(await _guider.Connection.CallAsync(
                            "scope_get_location", null, ct, 10_000, maxAttempts: 1),
                        out latitude, out longitude)
                        || !IsUsableSite(latitude, longitude))
                    {
                        // Thrown only so the catch below logs it and schedules a retry.
                        throw new InvalidDataException("The controller returned no mount location.");
                    }
                }

                await _ctx.Events.Publish(
                    "TelescopeSiteDetected",
                    new IxvoRia.Api.DTOs.TelescopeSiteDetectedEvent(
                        _ctx.TelescopeId,
                        latitude,
                        longitude,
                        "ASIAIR mount"),
                    ct);
                // After one successful publish the loop ends, so the site is not probed again.
                break;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this instance's token ends the loop quietly; any other
                // exception is logged and retried.
                break;
            }
            catch (Exception ex)
            {
                _ctx.Log.LogDebug(
                    ex, "ASIAIR [{Telescope}] observing-site probe failed; it will retry",
                    _ctx.TelescopeName);
                try
                {
                    await Task.Delay(TimeSpan.FromMinutes(1), ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    internal static bool TryParseScopeInfo(JsonElement result, out double latitude, out double longitude)
    {
        // Zeroing first keeps the out values defined when the object check short-circuits.
        latitude = longitude = 0;
        return result.ValueKind == JsonValueKind.Object
            && TryGetNumber(result, "Lat", out latitude)
            && TryGetNumber(result, "Lon", out longitude);
    }

    /// <summary>The location query replies with a [lat, lon] array.</summary>
    internal static bool TryParseScopeLocation(JsonElement result, out double latitude, out double longitude)
    {
        latitude = longitude = 0;
        // At least two elements are needed; any after the second are ignored.
        if (result.ValueKind != JsonValueKind.Array || result.GetArrayLength() < 2)
        {
            return false;
        }

        return TryReadNumber(result[0], out latitude) && TryReadNumber(result[1], out longitude);
    }

    private static bool TryGetNumber(JsonElement value, string name, out double number)
    {
        // The first case-insensitive name match decides the result, even if its value is not
        // numeric.
        foreach (var property in value.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return TryReadNumber(property.Value, out number);
            }
        }

        number = 0;
        return false;
    }

    private static bool TryReadNumber(JsonElement value, out double number)
    {
        if (value.ValueKind == JsonValueKind.Number)
        {
            return value.TryGetDouble(out number);
        }

        if (value.ValueKind == JsonValueKind.String)
        {
            // Invariant culture makes "51.5" parse on any locale; NumberStyles.Float also accepts
            // exponents such as "5.15e1".
            return double.TryParse(
                value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }

        number = 0;
        return false;
    }

    /// <summary>
    /// Longitude up to 360 admits the 0–360 form. A pair with both values within 1e-9 of zero
    /// counts as unset: (0, 0) fails, (0, 10) passes.
    /// </summary>
    private static bool IsUsableSite(double latitude, double longitude) =>
        double.IsFinite(latitude)
        && double.IsFinite(longitude)
        && latitude is >= -90 and <= 90
        && longitude is >= -180 and <= 360
        && (Math.Abs(latitude) >= 1e-9
            || Math.Abs(longitude) >= 1e-9);
}
