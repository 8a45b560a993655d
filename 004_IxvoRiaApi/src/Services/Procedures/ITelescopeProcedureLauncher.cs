using IxvoRia.Api.Models.Procedures;

namespace IxvoRia.Api.Services.Procedures;

/// <summary>
/// Runs one of a telescope's procedures through the sequence launcher.
/// </summary>
public interface ITelescopeProcedureLauncher
{
    /// <summary>
    /// Starts the telescope's procedure for the event; <paramref name="instanceId"/> names the run
    /// when the caller has already journaled it.
    /// </summary>
    Task<TelescopeProcedureLaunchResult> LaunchAsync(
        Guid telescopeId,
        TelescopeProcedureEvent @event,
        Guid? instanceId = null,
        CancellationToken ct = default);
}
