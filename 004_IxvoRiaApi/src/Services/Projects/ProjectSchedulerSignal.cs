namespace IxvoRia.Api.Services.Projects;

/// <summary>
/// One wake flag shared by everything that raises a wake and the scheduler loop that waits on it.
/// Wakes raised while a pass runs collapse into one further pass.
/// </summary>
public sealed class ProjectSchedulerSignal : IProjectSchedulerWakeSignal, IProjectSchedulerSignal
{
    private readonly SemaphoreSlim _wake = new(0, 1);

    public ProjectSchedulerWakeReason? LastReason { get; private set; }

    public void Wake(Guid projectId, ProjectSchedulerWakeReason reason)
    {
        LastReason = reason;
        // A pending wake already covers this one.
        if (_wake.CurrentCount == 0)
        {
            try { _wake.Release(); }
            catch (SemaphoreFullException) { }
        }
    }

    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken ct)
        => _wake.WaitAsync(timeout, ct);
}
