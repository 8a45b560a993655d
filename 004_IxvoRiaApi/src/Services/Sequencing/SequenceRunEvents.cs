using System.Collections.Concurrent;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Services.Projects;
using Microsoft.AspNetCore.SignalR;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// Sequence-domain SignalR emitter. Every update goes to the <c>"all"</c>
/// group, so a single client-side subscriber on
/// <c>SequenceInstanceUpdated</c> / <c>SequenceStepUpdated</c> /
/// <c>SequenceWatcherUpdated</c> receives every transition.
///
/// Step updates can be very frequent for sub-eventy steps (delay ticks once a
/// second), so we throttle — collapse updates for the same step id within
/// <see cref="Throttle"/> when the new payload has the same status; any
/// status transition is sent through immediately.
/// </summary>
public sealed class SequenceRunEvents
{
    private static readonly TimeSpan Throttle = TimeSpan.FromMilliseconds(750);
    private readonly IHubContext<IxvoRiaHub> _hub;
    private readonly IProjectSchedulerWakeSignal? _projectWake;
    /// <summary>
    /// Keyed by step id. The instance id is kept only so Forget can find every step of a run.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (DateTimeOffset At, SequenceStepStatus Status, Guid InstanceId)> _lastStepEmit = new();

    public SequenceRunEvents(IHubContext<IxvoRiaHub> hub, IProjectSchedulerWakeSignal? projectWake = null)
    {
        _hub = hub;
        _projectWake = projectWake;
    }

    public async Task InstanceUpdatedAsync(SequenceInstanceDto instance, CancellationToken ct)
    {
        await _hub.Clients.Group("all").SendAsync("SequenceInstanceUpdated", new SequenceInstanceUpdatedEvent(instance), ct);

        // When a project-owned run ends we want the scheduler to re-evaluate
        // promptly. This terminal funnel is the single place that knows the
        // run is over.
        if (SequenceInstanceStatuses.IsTerminal(instance.Status)
            && instance.Origin is SequenceInstanceOrigin.Project or SequenceInstanceOrigin.ProjectSafeIdle or SequenceInstanceOrigin.TelescopeGetReady)
        {
            // A run without a project still wakes the scheduler, with Guid.Empty standing in for
            // the id.
            _projectWake?.Wake(instance.ProjectId ?? Guid.Empty, ProjectSchedulerWakeReason.SequenceTerminal);
        }
    }

    public async Task StepUpdatedAsync(SequenceStepRunDto step, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // Only a repeat of the same status inside the window is dropped. Example: a step last sent
        // as Running at 0 ms is skipped at 500 ms, but sent at 800 ms or at 100 ms if it changed
        // to Completed.
        if (_lastStepEmit.TryGetValue(step.Id, out var hit))
        {
            // Sub-second repeats with the same status collapse. Status
            // transitions always go out immediately.
            var sameStatus = hit.At != default && hit.Status == step.Status;
            if (sameStatus && now - hit.At < Throttle) return;
        }
        // The time is recorded only when a send goes through, so suppressed repeats do not push
        // the window forward, and a steady stream still reaches clients about every 750 ms.
        _lastStepEmit[step.Id] = (now, step.Status, step.InstanceId);
        await _hub.Clients.Group("all").SendAsync("SequenceStepUpdated", new SequenceStepUpdatedEvent(step), ct);
    }

    public Task WatcherUpdatedAsync(SequenceWatcherRunDto watcher, CancellationToken ct)
        => _hub.Clients.Group("all").SendAsync("SequenceWatcherUpdated", new SequenceWatcherUpdatedEvent(watcher), ct);

    /// <summary>Drop our throttle record for a finished instance so the dictionary doesn't grow unboundedly.</summary>
    public void Forget(Guid instanceId)
    {
        // The keys are copied to a list before removing, so removal does not run over a live
        // enumeration. An instance with no recorded steps removes nothing.
        foreach (var kvp in _lastStepEmit.Where(e => e.Value.InstanceId == instanceId).Select(e => e.Key).ToList())
            _lastStepEmit.TryRemove(kvp, out _);
    }
}
