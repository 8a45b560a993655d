using IxvoRia.Api.Models;

namespace IxvoRia.Api.Services;

/// <summary>
/// Registry of which task types can actually stop mid-flight. Handled here (not on ITaskHandler) so the
/// dispatcher, the cancel endpoint, and the UI all consult one answer: for non-stoppable work (a stack,
/// a master previously) canceling only applies before it starts — never "force-complete" against work
/// that may still be running and later write state.
/// </summary>
public static class TaskCancellation
{
    /// <summary>
    /// Replaced whole on Publish rather than mutated, so readers on other threads see either the
    /// old set or the new one and never a half-built one.
    /// </summary>
    private static volatile IReadOnlySet<string> _stoppable =
        new HashSet<string>(StringComparer.Ordinal);

    /// <summary>Seeds the cancel-cooperating set from ICancellableTaskHandler implementations.</summary>
    public static void Publish(IEnumerable<ITaskHandler> handlers)
    {
        // Until Publish runs the set is empty, so CanStopInFlight is false for every type and only
        // queued tasks can be canceled. Type names compare ordinally, so case must match exactly.
        _stoppable = handlers.OfType<ICancellableTaskHandler>()
            .Select(h => h.Type)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Types not in the set, including unknown ones, return false.
    /// </summary>
    public static bool CanStopInFlight(string type) => _stoppable.Contains(type);

    /// <summary>Whether cancel is meaningful for a task in this status of this type: queued always
    /// (never runs), running only when the type cooperates.</summary>
    public static bool CanCancel(WorkTaskStatus status, string type) => status switch
    {
        WorkTaskStatus.Queued  => true,
        WorkTaskStatus.Running => CanStopInFlight(type),
        _ => false,
    };
}
