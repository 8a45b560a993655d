using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace IxvoRia.Api.Services;

public sealed record MasterGenerationJob(Guid BucketId);

/// <summary>
/// Runs the existing Siril master-generation calling conventions as a queued task. The service takes
/// a DbContext, so a scope from the factory is opened and disposed per execution — the
/// design's "no request-scoped context capture".
/// </summary>
public sealed class MasterGenerationTaskHandler : ITaskHandler
{
    private IServiceScopeFactory _scopeFactory;
    private IHubContext<IxvoRiaHub> _hubContext;
    private ILogger<MasterGenerationTaskHandler> _logger;

    public const string TaskType = "MasterGeneration";

    public static string CorrelationFor(Guid bucketId) => $"master:{bucketId}";

    public MasterGenerationTaskHandler(
        IServiceScopeFactory scopeFactory, IHubContext<IxvoRiaHub> hubContext,
        ILogger<MasterGenerationTaskHandler> logger)
    {
        _scopeFactory = scopeFactory;
        _hubContext = hubContext;
        _logger = logger;
    }

    public string Type => TaskType;

    // Siril-heavy lane: masters serialize with stack (and background-stack) work on the scarce Siril
    // slots, letting instant / webcam / upload capture tasks jump the queue.
    public string? Lane => "siril";

    public bool IsResumable => true;

    /// <summary>
    /// Returns a JSON summary of the bucket id and photo count on success. On any failure,
    /// including cancellation, clients get a failed MasterGenerationCompleted event and the
    /// exception is rethrown so the task is not marked done.
    /// </summary>
    public async Task<string?> ExecuteAsync(TaskContext context, CancellationToken ct)
    {
        var job = context.Payload<MasterGenerationJob>()
                  ?? throw new InvalidOperationException("MasterGeneration task has no/invalid payload.");

        await context.ReportProgressAsync(null, null, "Stacking calibration frames with Siril…", ct, force: true);

        // The scope and its DbContext live only for this one run and are disposed when the method
        // exits.
        using var scope = _scopeFactory.CreateScope();
        var context0 = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        var masters = scope.ServiceProvider.GetRequiredService<MasterGenerationService>();
        try
        {
            var info = await masters.GenerateMasterAsync(context0, job.BucketId, ct);
            // Sent with CancellationToken.None so the completion event still goes out even when ct
            // has been canceled.
            await _hubContext.Clients.Group("all").SendAsync(
                "MasterGenerationCompleted",
                new MasterGenerationCompletedEvent(job.BucketId, true, null, info),
                CancellationToken.None);
            await context.ReportProgressAsync(1, 1, $"Master ready", ct, force: true);
            return JsonSerializer.Serialize(new { job.BucketId, info.PhotoCount });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Master generation task failed for bucket {BucketId}", job.BucketId);
            // Also uses CancellationToken.None, so clients still hear about a failure caused by
            // cancellation before the exception is rethrown.
            await _hubContext.Clients.Group("all").SendAsync(
                "MasterGenerationCompleted",
                new MasterGenerationCompletedEvent(job.BucketId, false, ex.Message, null),
                CancellationToken.None);
            throw;
        }
    }
}
