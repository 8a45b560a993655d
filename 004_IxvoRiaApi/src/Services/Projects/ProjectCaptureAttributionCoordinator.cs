/*
 * Runs the durable capture match once for each distinct photo ID, and gives each photo its own
 * dependency-injection scope. A DbUpdateException is logged as a lost concurrent race, and the
 * loop goes on to the next photo.
 */
using IxvoRia.Api.Data;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects;

/// <summary>
/// Application-owned durable matching attempt for newly ingested photos.
/// </summary>
public sealed class ProjectCaptureAttributionCoordinator
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<ProjectCaptureAttributionCoordinator> _logger;

    public ProjectCaptureAttributionCoordinator(
        IServiceScopeFactory scopeFactory,
        ILogger<ProjectCaptureAttributionCoordinator> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public async Task ReconcileAfterMetadataAsync(
        IEnumerable<Guid> photoIds,
        CancellationToken ct = default)
    {
        // Distinct drops repeated IDs, so within one call each photo is matched at most once.
        foreach (var photoId in photoIds.Distinct())
        {
            // Scoped services are resolved fresh for each photo and disposed at the end of that
            // iteration, so no scoped state carries between photos.
            using var scope = _scopeFactory.CreateScope();
            try
            {
                var matcher = scope.ServiceProvider.GetRequiredService<ProjectCaptureMatcher>();
                await matcher.MatchDurableAsync(photoId, ct);
            }
            catch (DbUpdateException ex)
            {
                // Only DbUpdateException is swallowed. Any other exception, including
                // cancellation, ends the whole call and leaves the remaining photos unprocessed.
                _logger.LogWarning(
                    ex,
                    "A concurrent Project attribution won the race for photo {PhotoId}",
                    photoId);
            }
        }
    }
}
