namespace IxvoRia.FeatureFlags;

/// <summary>
/// Canonical, server-defined names for the feature flags this client cares
/// about. Reference these constants rather than string literals at evaluation
/// call sites.
/// </summary>
public static class KnownFeatureFlags
{
    /// <summary>Real-time collaboration sync between paired instances.</summary>
    public const string Collaboration = "feature-collab";

    /// <summary>Capture-sequence feature surface.</summary>
    public const string Sequences = "feature-sequences";

    /// <summary>Project-management feature surface.</summary>
    public const string Projects = "feature-projects";
}
