namespace IxvoRia.Api.Services;

/// <summary>
/// Write-side contract for the in-process guiding RMS state. Receivers submit
/// raw frame offsets and pre-computed RMS values.
///
/// Kept separate from <see cref="GuidingRmsService"/> because the service is the
/// single point of truth — methods, thresholds and window semantics belong
/// there, not on every receiver.
/// </summary>
public interface IGuidingTelemetrySink
{
    /// <summary>
    /// Submit takes raw offsets for the service to compute; SubmitRms takes values already computed
    /// by the receiver.
    /// </summary>
    void Submit(Guid telescopeId, GuideSample sample);
    void SubmitRms(Guid telescopeId, double rmsRa, double rmsDec, double rmsTotal);
    /// <summary>
    /// Clears that telescope's state, for example between guiding sessions.
    /// </summary>
    void Reset(Guid telescopeId);
    /// <summary>
    /// The window counts samples, not time; the default is the last 50.
    /// </summary>
    GuidingRmsSnapshot GetSnapshot(Guid telescopeId, int windowSize = 50);
}
