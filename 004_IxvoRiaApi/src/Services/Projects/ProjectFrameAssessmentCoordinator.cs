/*
 * Runs frame assessment work inside a newly created DI scope, so each call resolves its own scoped
 * ProjectFrameAssessmentService and the scope is disposed once the work finishes. Both public
 * methods go through InScopeAsync, which resolves the service, awaits the supplied delegate and
 * drops its batch result. Failures are logged with a subject label and then rethrown.
 */
namespace IxvoRia.Api.Services.Projects;

public sealed class ProjectFrameAssessmentCoordinator
{
    private readonly IServiceScopeFactory scopeFactory;
    private readonly ILogger<ProjectFrameAssessmentCoordinator> logger;

    public ProjectFrameAssessmentCoordinator(
        IServiceScopeFactory scopeFactory, ILogger<ProjectFrameAssessmentCoordinator> logger)
    {
        this.scopeFactory = scopeFactory;
        this.logger = logger;
    }

    public Task EvaluatePhotosAsync(
        IEnumerable<Guid> photoIds, CancellationToken ct = default) =>
        InScopeAsync(service => service.EvaluatePhotosAsync(photoIds, ct), "Photos", ct);

    public Task EvaluateProjectAsync(Guid projectId, CancellationToken ct = default) =>
        InScopeAsync(service => service.EvaluateProjectAsync(projectId, ct), $"Project {projectId}", ct);

    private async Task InScopeAsync(
        Func<ProjectFrameAssessmentService, Task<ProjectAssessmentBatchResult>> work,
        string subject,
        CancellationToken ct)
    {
        using var scope = scopeFactory.CreateScope();
        try
        {
            var service = scope.ServiceProvider.GetRequiredService<ProjectFrameAssessmentService>();
            await work(service);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation from this call's own token is rethrown without logging; an
            // OperationCanceledException from any other source falls to the general handler and is
            // logged.
            throw;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Project frame assessment failed for {Subject}", subject);
            throw;
        }
    }
}
