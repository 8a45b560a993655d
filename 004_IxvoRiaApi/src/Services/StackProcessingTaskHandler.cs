using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;

namespace IxvoRia.Api.Services;

public sealed record StackProcessingJob(Guid StackId, ProcessStackRequest Request);

/// <summary>
/// Wraps the existing SirilProcessingService tracked-run calling convention rather than reimplementing
/// any of it. A user cancel reported by the run surfaces as TaskCanceledByUserException.
/// </summary>
public sealed class StackProcessingTaskHandler : ITaskHandler
{
    private IServiceScopeFactory _scopeFactory;
    private SirilProcessingService _siril;

    public const string TaskType = "StackProcessing";

    public static string CorrelationFor(Guid stackId) => $"stack:{stackId}";

    public StackProcessingTaskHandler(IServiceScopeFactory scopeFactory, SirilProcessingService siril)
    {
        _scopeFactory = scopeFactory;
        _siril = siril;
    }

    public string Type => TaskType;

    // Siril-heavy lane: only one stack (or background-stack restack) runs at a time, so repeated
    // requests queue instead of all racing the Siril single-flight lock and blocking display publish.
    public string? Lane => "siril";

    public bool IsResumable => true;

    /// <summary>
    /// RunTrackedAsync reports its outcome as a string, so the exact value "Canceled" becomes a
    /// user cancel. Other failures are only visible on the stack row, so the row is read back
    /// afterward.
    /// </summary>
    public async Task<string?> ExecuteAsync(TaskContext context, CancellationToken ct)
    {
        var job = context.Payload<StackProcessingJob>()
                  ?? throw new InvalidOperationException("StackProcessing task has no/invalid payload.");

        await context.ReportProgressAsync(null, null, "Stacking with Siril…", ct, force: true);
        var fail = await _siril.RunTrackedAsync(job.StackId, job.Request, ct);
        if (fail == "Canceled")
            throw new TaskCanceledByUserException("Stack run canceled.");

        // The run records its failures on the stack row; rethrow so the task reflects Failed.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        // The stack row is not changed here. A missing row counts as success, and only a
        // ProcessingStatus of exactly "Failed" fails the task.
        var stack = await db.Stacks.AsNoTracking().FirstOrDefaultAsync(s => s.Id == job.StackId);
        if (stack?.ProcessingStatus == "Failed")
            throw new InvalidOperationException(stack.ProcessingError ?? "Stack processing failed.");
        await context.ReportProgressAsync(1, 1, "Stack complete", ct, force: true);
        return null;
    }
}
