using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using IxvoRia.Analysis;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace IxvoRia.Api.Services;

/// <summary>Progress of a workshop analysis: step n of total, with what it is doing.</summary>
public sealed record WorkshopJobProgress(int Step, int TotalSteps, string Message);

/// <summary>One workshop analysis job; Status is "running", "done" or "error".</summary>
public sealed class WorkshopJob
{
    public string Status { get; internal set; } = "running";
    public WorkshopJobProgress? Progress { get; internal set; }
    public WorkshopAnalysisResult? Result { get; internal set; }
    public string? Error { get; internal set; }
    internal DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Runs workshop frame analyses in the background and keeps their state for polling: stars are
/// detected and measured, the image scale is read from the header, focus, tilt and field curvature
/// are judged from the five zone HFDs, and a small stretched preview is rendered. Jobs are kept
/// for <see cref="JobLifetime"/>.
/// </summary>
public sealed class WorkshopJobService
{
    private static readonly TimeSpan JobLifetime = TimeSpan.FromMinutes(30);
    private const int TotalSteps = 4;
    private const int PreviewMaxSide = 800;

    private readonly ConcurrentDictionary<string, WorkshopJob> _jobs = new();
    private readonly ILogger<WorkshopJobService> _logger;

    public WorkshopJobService(ILogger<WorkshopJobService> logger) => _logger = logger;

    /// <summary>Starts analysing the FITS file at <paramref name="fitsPath"/>; returns the job id.</summary>
    public string Start(string fitsPath) => Start(() => FitsReader.Read(fitsPath));

    /// <summary>Starts analysing an in-memory FITS image; returns the job id.</summary>
    public string Start(byte[] fits) => Start(() => FitsReader.Read(new MemoryStream(fits, writable: false)));

    /// <summary>The job, or null when unknown or expired.</summary>
    public WorkshopJob? Get(string id)
    {
        Prune();
        return _jobs.TryGetValue(id, out var job) ? job : null;
    }

    private string Start(Func<FitsReader.FitsImage> load)
    {
        Prune();
        var id = Guid.NewGuid().ToString("N");
        var job = new WorkshopJob();
        _jobs[id] = job;
        _ = Task.Run(() =>
        {
            try
            {
                job.Result = Analyze(load, p => job.Progress = p);
                job.Status = "done";
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Workshop analysis {Id} failed", id);
                job.Error = ex is FrameAnalysisException or InvalidDataException ? ex.Message : $"Analysis failed: {ex.Message}";
                job.Status = "error";
            }
        });
        return id;
    }

    private void Prune()
    {
        var cutoff = DateTimeOffset.UtcNow - JobLifetime;
        foreach (var (key, job) in _jobs)
            if (job.CreatedAt < cutoff) _jobs.TryRemove(key, out _);
    }

    /// <summary>The analysis of one frame.</summary>
    internal static WorkshopAnalysisResult Analyze(Func<FitsReader.FitsImage> load, Action<WorkshopJobProgress> progress)
    {
        var clock = Stopwatch.StartNew();
        progress(new WorkshopJobProgress(1, TotalSteps, "Reading frame…"));
        var image = load();
        int w = image.Width, h = image.Height;
        if (w <= 0 || h <= 0 || (long)w * h > image.Pixels.Length) throw new FrameAnalysisException("The frame has no readable image data.");
        var img = new float[(long)w * h];
        for (long i = 0; i < img.Length; i++)
            img[i] = (float)(image.IsRgb ? (image.Pixels[i] + image.PixelsG![i] + image.PixelsB![i]) / 3.0 : image.Pixels[i]);

        progress(new WorkshopJobProgress(2, TotalSteps, "Detecting stars…"));
        var (xs, ys, map) = FrameAnalysis.DetectStarsPublic(img, w, h);
        var hfds = new List<double>();
        for (int i = 0; i < xs.Count; i++)
            if (FrameAnalysis.MeasureStarPublic(img, map, w, h, xs[i], ys[i]) is { } m) hfds.Add(m[4]);

        progress(new WorkshopJobProgress(3, TotalSteps, "Measuring focus zones…"));
        var zones = ZoneFocusMeasure.Measure(img, w, h);
        var headers = image.Headers;
        double? focal = FitsReader.FindDoubleHeader(headers, "FOCALLEN");
        double? pixel = FitsReader.FindDoubleHeader(headers, "XPIXSZ") ?? FitsReader.FindDoubleHeader(headers, "PIXSIZE1");
        double? scale = focal > 0 && pixel > 0 ? 206.265 * pixel.Value / focal.Value : null;
        var checks = Checks(xs.Count, hfds, zones, scale);

        progress(new WorkshopJobProgress(4, TotalSteps, "Rendering preview…"));
        string? preview = null;
        try { preview = RenderPreview(img, w, h); }
        catch (Exception) { /* the result allows a missing preview */ }

        var rig = new[] { "TELESCOP", "INSTRUME" }
            .Select(k => FitsReader.FindHeader(headers, k)?.Value?.Trim('\'', ' '))
            .Where(v => !string.IsNullOrEmpty(v)).Select(v => v!).ToList();
        if (focal > 0) rig.Add(string.Create(CultureInfo.InvariantCulture, $"{focal:0} mm"));
        var chips = new List<string> { $"{w}×{h}" };
        void Chip(string key, string format)
        {
            if (FitsReader.FindDoubleHeader(headers, key) is { } v) chips.Add(string.Format(CultureInfo.InvariantCulture, format, v));
        }
        Chip("EXPTIME", "{0:0.###} s");
        Chip("GAIN", "gain {0:0}");
        Chip("CCD-TEMP", "{0:0.#} °C");
        if (FitsReader.FindHeader(headers, "FILTER")?.Value?.Trim('\'', ' ') is { Length: > 0 } filter) chips.Add(filter);

        var summary = new WorkshopSummary(checks.Count(c => c.Verdict == "pass"), checks.Count(c => c.Verdict == "warn"), checks.Count(c => c.Verdict == "fail"));
        return new WorkshopAnalysisResult(rig, chips, xs.Count, hfds.Count, scale, checks, summary, preview,
            Math.Round(clock.Elapsed.TotalSeconds, 2));
    }

    /// <summary>
    /// Star count, focus (median HFD, in arcseconds when the scale is known), tilt (spread of the
    /// corner HFDs) and field curvature (corners against the centre).
    /// </summary>
    internal static List<WorkshopCheck> Checks(int detected, List<double> hfds, double?[] zones, double? scale)
    {
        var checks = new List<WorkshopCheck>
        {
            detected >= 20
                ? new("stars", "Stars", "pass", $"{detected} stars detected.")
                : detected >= 5
                    ? new("stars", "Stars", "warn", $"Only {detected} stars detected.", "Use a longer exposure or a richer field.")
                    : new("stars", "Stars", "fail", $"{detected} stars detected; too few to judge the optics.", "Check focus, exposure and that the cap is off."),
        };
        if (hfds.Count > 0)
        {
            var sorted = hfds.Order().ToList();
            double median = sorted[sorted.Count / 2];
            double size = scale is { } s ? median * s : median;
            string unit = scale is null ? "px" : "″";
            // Thresholds in arcseconds with a known scale, otherwise in pixels.
            var (good, fair) = scale is null ? (4.0, 7.0) : (3.0, 5.0);
            string value = string.Create(CultureInfo.InvariantCulture, $"{size:0.0}{unit}");
            checks.Add(size <= good
                ? new("focus", "Focus", "pass", $"Median star size {value}.", null, value)
                : size <= fair
                    ? new("focus", "Focus", "warn", $"Median star size {value} is soft.", "Refocus, ideally with an autofocus run.", value)
                    : new("focus", "Focus", "fail", $"Median star size {value}: the frame is out of focus.", "Refocus before imaging.", value));
        }
        var corners = new[] { zones[0], zones[1], zones[3], zones[4] };
        if (corners.All(c => c is not null) && zones[2] is { } centre && centre > 0)
        {
            var values = corners.Select(c => c!.Value).ToList();
            double tilt = (values.Max() - values.Min()) / values.Average();
            string tiltValue = string.Create(CultureInfo.InvariantCulture, $"{tilt * 100:0}%");
            checks.Add(tilt <= 0.10
                ? new("tilt", "Tilt", "pass", $"Corner star sizes agree within {tiltValue}.", null, tiltValue)
                : tilt <= 0.20
                    ? new("tilt", "Tilt", "warn", $"Corner star sizes differ by {tiltValue}.", "Check the sensor tilt with the tilt check.", tiltValue)
                    : new("tilt", "Tilt", "fail", $"Corner star sizes differ by {tiltValue}: the sensor is tilted.", "Adjust the tilt plate.", tiltValue));
            double curvature = values.Average() / centre - 1;
            string curvatureValue = string.Create(CultureInfo.InvariantCulture, $"{curvature * 100:0}%");
            checks.Add(curvature <= 0.15
                ? new("curvature", "Field curvature", "pass", $"Corners are within {curvatureValue} of the centre.", null, curvatureValue)
                : curvature <= 0.30
                    ? new("curvature", "Field curvature", "warn", $"Corner stars are {curvatureValue} larger than the centre.", "Check the flattener's backfocus.", curvatureValue)
                    : new("curvature", "Field curvature", "fail", $"Corner stars are {curvatureValue} larger than the centre.", "Set the flattener's backfocus with the backfocus check.", curvatureValue));
        }
        return checks;
    }

    /// <summary>A grey JPEG of at most <see cref="PreviewMaxSide"/> pixels, stretched between the 1st and 99.5th percentile.</summary>
    private static string RenderPreview(float[] img, int w, int h)
    {
        int step = Math.Max(1, (int)Math.Ceiling(Math.Max(w, h) / (double)PreviewMaxSide));
        int pw = w / step, ph = h / step;
        var sample = new float[(long)pw * ph];
        for (int y = 0; y < ph; y++)
            for (int x = 0; x < pw; x++)
                sample[(long)y * pw + x] = img[(long)y * step * w + (long)x * step];
        var sorted = (float[])sample.Clone();
        Array.Sort(sorted);
        float lo = sorted[(int)(sorted.Length * 0.01)], hi = sorted[Math.Min(sorted.Length - 1, (int)(sorted.Length * 0.995))];
        float range = Math.Max(hi - lo, 1e-6f);
        using var preview = new Image<L8>(pw, ph);
        for (int y = 0; y < ph; y++)
            for (int x = 0; x < pw; x++)
            {
                double v = Math.Clamp((sample[(long)y * pw + x] - lo) / range, 0, 1);
                preview[x, y] = new L8((byte)(Math.Sqrt(v) * 255));
            }
        using var output = new MemoryStream();
        preview.SaveAsJpeg(output);
        return Convert.ToBase64String(output.ToArray());
    }
}
