/*
 * Carries what a procedure step receives when run: device access, an optional telescope id,
 * services, a progress reporter, a logger and an optional argument.
 */
using IxvoRia.Api.Services.Sequencing;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Services.Procedures;

public sealed class TelescopeProcedureStepContext
{
    public required ICapabilityAccessor Devices { get; init; }

    public Guid? TelescopeId { get; init; }

    public TelescopeProcedureServices Services { get; init; } = TelescopeProcedureServices.None;

    /// <summary>
    /// Defaults to a no-op, so steps can report progress without checking for a reporter.
    /// </summary>
    public Func<string, CancellationToken, Task> ReportAsync { get; init; } = (_, _) => Task.CompletedTask;

    public required ILogger Log { get; init; }

    public string? Argument { get; init; }
}
