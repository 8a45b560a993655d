/*
 * Keeps guiding samples per telescope in a shared GuideStepBuffer and publishes a GuidingUpdate
 * event after each sample. RMS values that a controller pushes through SubmitRms are stored per
 * telescope and take precedence over RMS computed from the buffer, until Reset drops them together
 * with the buffered samples. Submit adds the sample first and only then takes a snapshot, so the
 * published RMS already includes that sample.
 */
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Drivers;
using IxvoRia.Api.Models.AsiAir;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace IxvoRia.Api.Services;

public sealed record GuideSample(
    int Frame,
    double Time,
    double RaErrorArcsec,
    double DecErrorArcsec,
    double? AvgDistArcsec = null,
    double? Snr = null,
    bool IsSettle = false,
    bool IsDither = false
);

public sealed record GuidingRmsSnapshot(
    double? RaRmsArcsec,
    double? DecRmsArcsec,
    double? TotalRmsArcsec,
    double? AvgDistArcsec,
    int SampleCount
);

internal sealed class GuidingTelemetrySink : IGuidingTelemetrySink
{
    private readonly GuideStepBuffer    _buffer;
    private readonly ITelescopeEventSink _events;

    // controller-supplied RMS keyed by telescopeId
    private readonly ConcurrentDictionary<Guid, ControllerRms> _controllerRms = new();
    private readonly record struct ControllerRms(double Ra, double Dec, double Total);

    public GuidingTelemetrySink(GuideStepBuffer buffer, ITelescopeEventSink events)
    {
        _buffer = buffer;
        _events = events;
    }

    /// <summary>
    /// Each call overwrites the earlier values for that telescope, and from then on GetSnapshot
    /// reports them instead of the buffer's RMS.
    /// </summary>
    public void SubmitRms(Guid telescopeId, double rmsRa, double rmsDec, double rmsTotal) =>
        _controllerRms[telescopeId] = new ControllerRms(rmsRa, rmsDec, rmsTotal);

    public void Reset(Guid telescopeId)
    {
        _buffer.Clear(telescopeId);
        // Removing the entry makes GetSnapshot fall back to RMS computed from the buffer.
        _controllerRms.TryRemove(telescopeId, out _);
    }

    public GuidingRmsSnapshot GetSnapshot(Guid telescopeId, int windowSize = 50)
    {
        var bufSnap  = _buffer.GetSnapshot(telescopeId, windowSize, true);
        // With no buffered samples, the buffer's RMS values are replaced by null below, so zero
        // samples never read as zero error.
        bool hasData = bufSnap.SampleCount > 0;

        // prefer controller-supplied RMS over the buffered samples
        if (_controllerRms.TryGetValue(telescopeId, out var ctrl))
        {
            // The RMS comes from the controller, but the sample count and average distance still
            // come from the buffer, so RMS can be set while SampleCount is 0.
            return new GuidingRmsSnapshot(
                RaRmsArcsec:    ctrl.Ra,
                DecRmsArcsec:   ctrl.Dec,
                TotalRmsArcsec: ctrl.Total,
                AvgDistArcsec:  bufSnap.AvgDistArcsec,
                SampleCount:    bufSnap.SampleCount);
        }

        return new GuidingRmsSnapshot(
            RaRmsArcsec:    hasData ? bufSnap.RaRmsArcsec    : null,
            DecRmsArcsec:   hasData ? bufSnap.DecRmsArcsec   : null,
            TotalRmsArcsec: hasData ? bufSnap.TotalRmsArcsec : null,
            AvgDistArcsec:  bufSnap.AvgDistArcsec,
            SampleCount:    bufSnap.SampleCount);
    }

    public void Submit(Guid telescopeId, GuideSample s)
    {
        // Only the raw distances are filled from the sample; guide distances, dx/dy, mount and
        // pulse fields keep their default values.
        _buffer.Add(telescopeId, new GuideStepEvent
        {
            Frame          = s.Frame,
            Time           = s.Time,
            RaDistanceRaw  = s.RaErrorArcsec,
            DecDistanceRaw = s.DecErrorArcsec,
            Snr            = s.Snr,
            AvgDist        = s.AvgDistArcsec,
            IsSettleInt    = s.IsSettle ? 1 : 0,
            IsDitherInt    = s.IsDither ? 1 : 0,
        });

        var snap = GetSnapshot(telescopeId);
        _events.Publish("GuidingUpdate", new GuidingUpdateEvent(
            TelescopeId:    telescopeId,
            Frame:          s.Frame,
            Time:           s.Time,
            RaErrorArcsec:  s.RaErrorArcsec,
            DecErrorArcsec: s.DecErrorArcsec,
            RaRmsArcsec:    snap.RaRmsArcsec,
            DecRmsArcsec:   snap.DecRmsArcsec,
            TotalRmsArcsec: snap.TotalRmsArcsec,
            AvgDistArcsec:  s.AvgDistArcsec  ?? snap.AvgDistArcsec,
            Snr:            s.Snr,
            IsSettle:       s.IsSettle,
            IsDither:       s.IsDither,
            SampleCount:    snap.SampleCount > 0 ? snap.SampleCount : s.Frame));
    }
}
