using System.Text.Json;
using IxvoRia.Api.Services;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.AsiAir;

/// <summary>
/// Shares one <see cref="AsiAirJsonRpcConnection"/> per (controller, port) among every claimant.
/// The first claim opens the connection, the last release closes it. Unsolicited frames go to
/// the <see cref="AsiAirEventDispatcher"/> once for every telescope holding a claim; the guider
/// port's connection state is published as <c>TelescopeConnectionState</c>.
/// </summary>
public sealed class AsiAirConnectionRegistry : IAsiAirConnectionRegistry
{
    private readonly ILoggerFactory _loggers;
    private readonly AsiAirEventDispatcher _dispatcher;
    private readonly ITelescopeEventSink _events;
    private readonly object _gate = new();
    private readonly Dictionary<(Guid ControllerId, int Port), Entry> _entries = new();

    public AsiAirConnectionRegistry(ILoggerFactory loggers, AsiAirEventDispatcher dispatcher, ITelescopeEventSink events)
    {
        _loggers = loggers;
        _dispatcher = dispatcher;
        _events = events;
    }

    public AsiAirConnectionLease Acquire(Guid controllerId, int port, Guid telescopeId, string telescopeName, string host)
    {
        Entry entry;
        lock (_gate)
        {
            if (!_entries.TryGetValue((controllerId, port), out entry!))
            {
                entry = new Entry();
                var log = _loggers.CreateLogger<AsiAirJsonRpcConnection>();
                entry.Connection = new AsiAirJsonRpcConnection(
                    telescopeId, telescopeName, host, port, log,
                    (_, root, ct) => DispatchAsync(entry, root, ct),
                    // Only the guider port speaks for the telescope's connection state; the imager
                    // and video ports come and go with the sessions that lease them.
                    port == AsiAirPorts.Guider ? (state, ct) => PublishStateAsync(entry, state, ct) : null);
                _entries[(controllerId, port)] = entry;
                entry.Connection.Start();
            }

            entry.Claims.Add(telescopeId);
        }

        return new AsiAirConnectionLease(entry.Connection, () => ReleaseAsync(controllerId, port, entry, telescopeId));
    }

    public bool IsControllerConnected(Guid controllerId)
    {
        lock (_gate)
        {
            return _entries.Any(e => e.Key.ControllerId == controllerId && e.Value.Connection.IsConnected);
        }
    }

    public void UpdateHost(Guid controllerId, string host)
    {
        List<AsiAirJsonRpcConnection> connections;
        lock (_gate)
        {
            connections = [.. _entries.Where(e => e.Key.ControllerId == controllerId).Select(e => e.Value.Connection)];
        }

        foreach (var connection in connections)
        {
            connection.UpdateHost(host);
        }
    }

    private async ValueTask ReleaseAsync(Guid controllerId, int port, Entry entry, Guid telescopeId)
    {
        lock (_gate)
        {
            entry.Claims.Remove(telescopeId);
            if (entry.Claims.Count > 0)
            {
                return;
            }

            _entries.Remove((controllerId, port));
        }

        await entry.Connection.DisposeAsync();
    }

    private async Task DispatchAsync(Entry entry, JsonElement root, CancellationToken ct)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        foreach (var telescopeId in Claimants(entry))
        {
            await _dispatcher.DispatchAsync(telescopeId, root, ct);
        }
    }

    private async Task PublishStateAsync(Entry entry, IxvoRia.Api.DTOs.TelescopeConnectionStateEvent state, CancellationToken ct)
    {
        foreach (var telescopeId in Claimants(entry))
        {
            await _events.Publish("TelescopeConnectionState", state with { TelescopeId = telescopeId }, ct);
        }
    }

    private Guid[] Claimants(Entry entry)
    {
        lock (_gate)
        {
            return [.. entry.Claims.Distinct()];
        }
    }

    /// <summary>One shared connection and the telescopes claiming it, one item per claim.</summary>
    private sealed class Entry
    {
        public AsiAirJsonRpcConnection Connection = null!;
        public List<Guid> Claims { get; } = [];
    }
}
