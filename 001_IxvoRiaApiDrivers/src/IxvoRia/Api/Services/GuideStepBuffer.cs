using System.Collections.Concurrent;
using IxvoRia.Api.Models.AsiAir;

namespace IxvoRia.Api.Services;

/// <summary>
/// Captured-per-telescope cap of the most recent guide-step events PHD2
/// emits during a multi-star guide session. The PHD2 WebSocket event
/// stream is single-consumer per connection (we already use
/// <c>IPhd2ClientFactory.GetOrConnectAsync</c> for server-originated
/// PHD2 calls and don't want to fight that), so
/// <c>PreAction: Phd2GuideStarLockPreaction</c> snoops the events as
/// they flow through and buffers them here.
///
/// Detached from <see cref="IxvoRia.Api.Drivers.Nina.Phd2.Phd2Client"/> so
/// the buffers outlive any single guide session — operators benchmark
/// the lock all morning and we want the running total.
/// </summary>
public sealed class GuideStepBuffer
{
    /// <summary>
    /// The buffer keeps at most this many events per telescope; larger window sizes return at most
    /// Capacity samples.
    /// </summary>
    public const int Capacity = 200;

    private readonly ConcurrentDictionary<Guid, RingBuffer> _byTelescope = new();

    /// <summary>
    /// The buffer for a telescope is created on its first event and kept until Clear.
    /// </summary>
    public void Add(Guid telescopeId, GuideStepEvent evt)
        => _byTelescope
            .GetOrAdd(telescopeId, _ => new RingBuffer(Capacity))
            .Add(evt);

    public void Clear(Guid telescopeId)
        => _byTelescope.TryRemove(telescopeId, out _);

    public IReadOnlyList<GuideStepEvent> GetRecentSamples(Guid telescopeId, int n)
    {
        if (!_byTelescope.TryGetValue(telescopeId, out var rb))
            return Array.Empty<GuideStepEvent>();
        return rb.SnapshotLast(n);
    }

    /// <summary>
    /// Computes RA / Dec / total RMS over the last <paramref name="windowSize"/>
    /// captured GuideSteps. Excludes Settle and Dither events by default
    /// (falling back to all samples when none would remain). Pass
    /// <c>excludeSettleDither: false</c> for the diagnostic view that
    /// includes all events.
    ///
    /// AvgDistArcsec returns the AvgDist of the most recent step (not an
    /// averaged value across window), matching the existing TPV chart's
    /// "Avg dist" semantic.
    ///
    /// Returns RmsSnapshot.Empty when no qualifying samples exist.
    /// </summary>
    public RmsSnapshot GetSnapshot(Guid telescopeId, int windowSize = 50, bool excludeSettleDither = true)
    {
        if (!_byTelescope.TryGetValue(telescopeId, out var rb))
            return RmsSnapshot.Empty;

        // Taking the window before filtering means Settle and Dither events still use window
        // slots, so fewer than windowSize steps may qualify.
        var samples = rb.SnapshotLast(windowSize);
        if (samples.Count == 0)
            return RmsSnapshot.Empty;

        IReadOnlyList<GuideStepEvent> qualifying = samples;
        if (excludeSettleDither)
        {
            var filtered = samples.Where(s => !s.IsSettle && !s.IsDither).ToList();
            // If every event in the window is Settle or Dither, the RMS is computed over all of
            // them instead of returning Empty.
            if (filtered.Count > 0) qualifying = filtered;
        }

        // RMS = sqrt(mean of distance²). We square each RaDistanceRaw /
        // DecDistanceRaw value, average across qualifying steps, then
        // sqrt the mean. The total combines both axes as
        // sqrt(raRms² + decRms²).
        double sumRaSquared = 0, sumDecSquared = 0;
        foreach (var s in qualifying)
        {
            sumRaSquared += s.RaDistanceRaw * s.RaDistanceRaw;
            sumDecSquared += s.DecDistanceRaw * s.DecDistanceRaw;
        }
        // qualifying is never empty here: samples has at least one entry and the filter fallback
        // keeps it non-empty.
        double raRms  = Math.Sqrt(sumRaSquared  / qualifying.Count);
        double decRms = Math.Sqrt(sumDecSquared / qualifying.Count);
        double total  = Math.Sqrt(raRms * raRms + decRms * decRms);

        // AvgDist: most recent step's value, taken from the unfiltered
        // window.
        return new RmsSnapshot(
            RaRmsArcsec: raRms,
            DecRmsArcsec: decRms,
            TotalRmsArcsec: total,
            AvgDistArcsec: samples[^1].AvgDist,
            SampleCount: qualifying.Count);
    }

    private sealed class RingBuffer
    {
        private readonly GuideStepEvent[] _items;
        private int _count;
        /// <summary>
        /// _head wraps with modulo, so once full each Add overwrites the oldest entry.
        /// </summary>
        private int _head;     // next write index
        private readonly object _gate = new();

        public RingBuffer(int capacity)
        {
            _items = new GuideStepEvent[capacity];
        }

        public void Add(GuideStepEvent evt)
        {
            lock (_gate)
            {
                _items[_head] = evt;
                _head = (_head + 1) % _items.Length;
                // _count saturates at capacity and is never decreased; entries are never removed
                // individually.
                if (_count < _items.Length) _count++;
            }
        }

        /// <summary>
        /// Returns the most recent n events, oldest first. If fewer than
        /// n have been captured, returns all of them.
        /// </summary>
        public List<GuideStepEvent> SnapshotLast(int n)
        {
            lock (_gate)
            {
                // A zero or negative n gives an empty list.
                int take = Math.Min(n, _count);
                var result = new List<GuideStepEvent>(take);
                // Walking i from take down to 1 reads oldest to newest. Example: capacity 200,
                // _head 3, take 5 reads indices 198, 199, 0, 1, 2.
                for (int i = take; i >= 1; i--)
                {
                    int idx = (_head - i + _items.Length) % _items.Length;
                    result.Add(_items[idx]);
                }
                return result;
            }
        }
    }
}

/// <summary>
/// Per-axis + total RMS over a window of PHD2 calibrated-pixel errors.
/// All values in arcseconds (AvgDist) or calibrated-pixels (Ra/Dec/Total
/// RMS). Empty (all zero) when no qualifying samples exist.
/// </summary>
public readonly record struct RmsSnapshot(
    double RaRmsArcsec,
    double DecRmsArcsec,
    double TotalRmsArcsec,
    double? AvgDistArcsec,
    int SampleCount)
{
    public static RmsSnapshot Empty => new(0, 0, 0, null, 0);
}
