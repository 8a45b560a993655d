using IxvoRia.FeatureFlags;

namespace IxvoRia.Api.Services.Projects;

public enum ProjectsAvailabilityState
{
    Online,
    Offline
}

/// <summary>
/// Whether the Projects feature may run, and why not when it may not.
/// </summary>
public sealed record ProjectsAvailabilityStatus(ProjectsAvailabilityState State, string? Reason);

public interface IProjectsAvailability
{
    ProjectsAvailabilityStatus Current { get; }

    /// <summary>True while the scheduler may reserve and launch new work.</summary>
    bool CanStartNewWork { get; }
}

/// <summary>
/// Reads the Projects feature flag from the feature-flag service's cached snapshot, so no call
/// waits on the licensing server.
/// </summary>
public sealed class CachedProjectsAvailability(IFeatureFlagService flags) : IProjectsAvailability
{
    public ProjectsAvailabilityStatus Current =>
        flags.Snapshot.TryGetValue(KnownFeatureFlags.Projects, out var enabled) && enabled
            ? new ProjectsAvailabilityStatus(ProjectsAvailabilityState.Online, null)
            : new ProjectsAvailabilityStatus(ProjectsAvailabilityState.Offline, "The Projects feature is not enabled for this installation.");

    public bool CanStartNewWork => Current.State == ProjectsAvailabilityState.Online;
}
