namespace IxvoRia.Api.Drivers.Collimation;

/// <summary>
/// Holds the run's screw count and tolerance, and starts a fresh advisor state
/// for each measurement run, since a run's corrections accumulate.
/// </summary>
public interface ICollimationAdvisor
{
    /// <summary>
    /// ScrewCount and Tolerance stay fixed for every run this advisor starts.
    /// </summary>
    int ScrewCount { get; }
    double Tolerance { get; }
    /// <summary>
    /// Call once per measurement run; reusing a run advisor would carry corrections over from the
    /// previous run.
    /// </summary>
    ICollimationRunAdvisor StartRun();
}
