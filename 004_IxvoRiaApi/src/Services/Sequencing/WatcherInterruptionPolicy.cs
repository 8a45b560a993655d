/*
 * Either a watcher waits for completion, or it cancels and recovers.
 */
namespace IxvoRia.Api.Services.Sequencing;

public enum WatcherInterruptionPolicy
{
    DeferUntilComplete,
    CancelAndRecover,
}
