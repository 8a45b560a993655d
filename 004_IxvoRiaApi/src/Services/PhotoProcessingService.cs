using System.Globalization;
using System.Text;
using IxvoRia.Api.Configuration;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services.Provisioning;
using IxvoRia.Api.Services.RcAstro;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;

namespace IxvoRia.Api.Services;

/// <summary>
/// Turns a finished stack's per-filter results into a processed photo: the palette's channels are
/// cropped, levelled to their sky background and composed with Siril (<c>rgbcomp</c>), the linear
/// image gets the selected corrections (background extraction, denoise, GraXpert, the RC-Astro tools,
/// colour calibration, SCNR, rotation, star unclipping), is stretched (Auto GHS among them),
/// saturated, black-pointed and dust-laned, and is saved as FITS, full-resolution PNG, HD PNG and thumbnail under
/// <c>processed/{processingId}</c>. Each run is a <see cref="ProcessedPhotoRun"/> row.
/// </summary>
public sealed class PhotoProcessingService
{
    private const int HdMaxSide = 1920;
    private const int ThumbnailMaxSide = 400;

    /// <summary>Channel roles (luminance, red, green, blue) of each palette, by filter code.</summary>
    private static readonly Dictionary<string, (string? L, string R, string G, string B)> Palettes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["RGB"] = (null, "R", "G", "B"),
        ["LRGB"] = ("L", "R", "G", "B"),
        ["SHO"] = (null, "SII", "Ha", "OIII"),
        ["HOO"] = (null, "Ha", "OIII", "OIII"),
        ["SHO_LRGB"] = ("L", "SII", "Ha", "OIII"),
        ["HOO_LRGB"] = ("L", "Ha", "OIII", "OIII"),
    };

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IStoragePathResolver _paths;
    private readonly ToolProvisioner _provisioner;
    private readonly AppSettings _settings;
    private readonly IHubContext<IxvoRiaHub> _hub;
    private readonly ILogger<PhotoProcessingService> _logger;
    private readonly IGraxpertBackgroundExtractor? _graxpert;
    private readonly IRcAstroCli? _rcAstro;

    public PhotoProcessingService(
        IServiceScopeFactory scopeFactory,
        IStoragePathResolver paths,
        ToolProvisioner provisioner,
        IOptions<AppSettings> settings,
        IHubContext<IxvoRiaHub> hub,
        ILogger<PhotoProcessingService> logger,
        IGraxpertBackgroundExtractor? graxpert = null,
        IRcAstroCli? rcAstro = null)
    {
        _scopeFactory = scopeFactory;
        _paths = paths;
        _provisioner = provisioner;
        _settings = settings.Value;
        _hub = hub;
        _logger = logger;
        _graxpert = graxpert;
        _rcAstro = rcAstro;
    }

    /// <summary>Where a run's processing log is kept.</summary>
    public static string ProcessingLogFilePath(string basePath, Guid processingId) =>
        Path.Combine(basePath, "processed", processingId.ToString(), "processing.log");

    /// <summary>Records a new run and starts it in the background; returns its id.</summary>
    public Guid StartProcessing(Guid stackId, ProcessPhotoFromStackRequest request)
    {
        var run = new ProcessedPhotoRun { StackId = stackId, Palette = request.Palette, Status = "Running" };
        using (var scope = _scopeFactory.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
            db.ProcessedPhotoRuns.Add(run);
            db.SaveChanges();
        }
        _ = Task.Run(() => RunAsync(run.Id, stackId, request));
        return run.Id;
    }

    private async Task RunAsync(Guid processingId, Guid stackId, ProcessPhotoFromStackRequest request)
    {
        var workDir = Path.Combine(_paths.BasePath, "processed", processingId.ToString());
        Directory.CreateDirectory(workDir);
        var log = new StringBuilder();
        Guid? processedPhotoId = null;
        string status = "Completed";
        string? error = null;
        await _hub.Clients.Group("all").SendAsync("PhotoProcessingUpdated", new PhotoProcessingUpdatedEvent(processingId, "Running", null));
        try
        {
            processedPhotoId = await ProcessAsync(processingId, stackId, request, workDir, log);
        }
        catch (Exception ex)
        {
            status = "Failed";
            error = ex.Message;
            log.AppendLine("ERROR: " + ex.Message);
            _logger.LogError(ex, "Photo processing {Id} of stack {StackId} failed", processingId, stackId);
        }

        try { await File.WriteAllTextAsync(ProcessingLogFilePath(_paths.BasePath, processingId), log.ToString()); }
        catch (IOException ex) { _logger.LogWarning(ex, "Could not write processing log for {Id}", processingId); }

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        var run = await db.ProcessedPhotoRuns.FindAsync(processingId);
        if (run is not null)
        {
            run.Status = status;
            run.Error = error;
            run.CompletedAt = DateTimeOffset.UtcNow;
            run.ProcessedPhotoId = processedPhotoId;
            await db.SaveChangesAsync();
        }
        await _hub.Clients.Group("all").SendAsync("PhotoProcessingUpdated", new PhotoProcessingUpdatedEvent(processingId, status, processedPhotoId, error));
    }

    private async Task<Guid> ProcessAsync(Guid processingId, Guid stackId, ProcessPhotoFromStackRequest request, string workDir, StringBuilder log)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        var stack = await db.Stacks
            .Include(s => s.ResultPhotos)
            .Include(s => s.LightEntries).ThenInclude(e => e.LightBucket).ThenInclude(b => b.Session)
            .FirstOrDefaultAsync(s => s.Id == stackId)
            ?? throw new InvalidOperationException("The stack no longer exists.");
        var spaceObjectId = stack.LightEntries.Select(e => e.LightBucket?.Session?.SpaceObjectId).FirstOrDefault(id => id is not null)
            ?? throw new InvalidOperationException("The stack's sessions have no target object.");

        // Stack results by channel code ("results/Ha.fit" carries filter "Ha").
        var results = stack.ResultPhotos
            .Where(p => !p.IsDeleted && p.LocalPath is not null)
            .Select(p => (Code: FilterAliases.Normalize(p.Filter ?? Path.GetFileNameWithoutExtension(p.FileName)), Path: _paths.ToAbsolute(p.LocalPath)!))
            .Where(r => File.Exists(r.Path))
            .GroupBy(r => r.Code, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Path, StringComparer.OrdinalIgnoreCase);
        if (results.Count == 0) throw new InvalidOperationException("The stack has no results to process; stack it first.");

        var options = request.Options;
        // The selected RC-Astro tools must be usable before any work is done.
        var rcTools = RcAstroLinearTools.For(options);
        if (rcTools.Count > 0 && RcAstroLinearTools.Problem(options,
                _rcAstro is null ? null : await _rcAstro.GetStatusAsync(forceVerify: false, CancellationToken.None)) is { } rcProblem)
            throw new InvalidOperationException(rcProblem.Message);

        if (options?.Crop is { } crop)
        {
            var plans = PhotoCrop.PlanFor(crop, results, results.Keys.ToList(), workDir);
            foreach (var line in PhotoCrop.Announce(crop, plans)) log.AppendLine(line);
            PhotoCrop.StageInputs(plans);
            var cropLog = await RunSirilAsync(Path.Combine(workDir, "crop.ssf"), PhotoCrop.Script(workDir, plans), log);
            results = new Dictionary<string, string>(PhotoCrop.Verify(plans, cropLog), StringComparer.OrdinalIgnoreCase);
        }

        if (ChannelSkyLevel.Requested(request.Palette, options))
        {
            // Each channel's sky level (less what the slider keeps) is taken out on a copy in the work folder.
            var amount = ChannelSkyLevel.AmountOf(options);
            var sky = ChannelSkyLevel.MeasureSky(results, workDir);
            log.AppendLine(ChannelSkyLevel.Describe(sky, amount));
            var levelScript = new StringBuilder("requires 0.99.8\nsetext fit\n");
            foreach (var (channel, shift) in ChannelSkyLevel.Shifts(sky, amount))
            {
                levelScript.AppendLine($"load {SirilScript.Quote(results[channel])}");
                // The levels are on the 0..1 scale; Siril's offset takes whole ADU (0..65535).
                levelScript.AppendLine(string.Create(CultureInfo.InvariantCulture, $"offset {Math.Round(-shift * ushort.MaxValue)}"));
                levelScript.AppendLine($"save {SirilScript.Quote(Path.Combine(workDir, channel))}");
                results[channel] = Path.Combine(workDir, channel + ".fit");
            }
            if (sky.Count > 0) await RunSirilAsync(Path.Combine(workDir, "skylevel.ssf"), levelScript.ToString(), log);
        }

        var linear = Path.Combine(workDir, "linear");
        var script = new StringBuilder("requires 0.99.8\nsetext fit\n");
        script.AppendLine($"cd {SirilScript.Quote(workDir)}");
        script.AppendLine(ComposeCommands(request.Palette, results, linear));
        if (options?.BackgroundExtraction is { } bg)
            script.AppendLine(string.Create(CultureInfo.InvariantCulture, $"subsky {(bg.UseRbf ? "-rbf" : bg.Degree.ToString(CultureInfo.InvariantCulture))}"));
        if (options?.Denoise is not null) script.AppendLine("denoise");
        script.AppendLine($"save {SirilScript.Quote(linear)}");
        await RunSirilAsync(Path.Combine(workDir, "compose.ssf"), script.ToString(), log);

        if (options?.GraxpertBackgroundExtraction is not null)
        {
            if (_graxpert?.IsReady != true) throw new InvalidOperationException("GraXpert is not installed.");
            await _graxpert.ExtractAsync(linear + ".fit", line => { log.AppendLine(line); return Task.CompletedTask; }, CancellationToken.None);
        }

        foreach (var (product, _, toolOptions) in rcTools)
        {
            // Each tool writes next to the linear image, which its result then replaces.
            var output = Path.Combine(workDir, product + ".fit");
            var depth = FitsReader.FindDoubleHeader(FitsReader.ReadHeadersOnly(linear + ".fit"), "BITPIX") == 16 ? "16" : "32";
            await _rcAstro!.RunAsync(product, linear + ".fit", output, depth, toolOptions,
                line => { log.AppendLine(line); return Task.CompletedTask; }, CancellationToken.None);
            FitsRowOrder.MatchInput(linear + ".fit", output);
            File.Move(output, linear + ".fit", overwrite: true);
        }

        var final = Path.Combine(workDir, "final");
        var fullPng = Path.Combine(workDir, "full");
        // The blank line ends the preamble that the Auto GHS stretch repeats when it resumes the script.
        var finish = new StringBuilder("requires 0.99.8\nsetext fit\n\n");
        finish.AppendLine($"load {SirilScript.Quote(linear)}");
        if (options?.ColorCalibration is { } colour) finish.AppendLine(ColorCalibrationCommand(colour));
        if (options?.Scnr is { } scnr)
            finish.AppendLine(string.Create(CultureInfo.InvariantCulture, $"rmgreen -type={scnr.Type} {scnr.Amount}"));
        if (options?.Rotate180 is not null) finish.AppendLine("rotate 180");
        if (options?.UnclipStars is not null) finish.AppendLine("unclipstars");
        if (options?.HighlightProtection is not null && options.Stretch?.Method.Equals("ghs", StringComparison.OrdinalIgnoreCase) != true)
            log.AppendLine("Highlight protection is not applied: Siril has it only in the GHS stretch (ght -HP).");
        finish.AppendLine(StretchCommand(options?.Stretch, options?.HighlightProtection));
        if (options?.Saturation is { } sat)
            finish.AppendLine(string.Create(CultureInfo.InvariantCulture, $"satu {sat.Amount}"));
        finish.AppendLine($"save {SirilScript.Quote(final)}");
        var finishScript = await AutoGhsStretch.ResolveAsync(finish.ToString(), workDir,
            path => RunSirilFileAsync(path, log),
            line => { log.AppendLine(line); return Task.CompletedTask; },
            () => SirilProcessingService.LastSirilProblem(log.ToString()));
        await RunSirilAsync(Path.Combine(workDir, "finish.ssf"), finishScript, log);

        var fits = final + ".fit";
        // The black point and dust-lane steps work on the stretched FITS in place.
        if (File.Exists(fits) && BlackPoint.AmountOf(options) is { } blackPoint)
            log.AppendLine(BlackPoint.Describe(BlackPoint.Apply(fits, blackPoint, BlackPoint.KeepsColours(options)), blackPoint));
        if (File.Exists(fits) && options is not null && DustLanes.LevelOf(options) is { } dustLevel)
            log.AppendLine(DustLanes.Describe(DustLanes.Apply(fits, dustLevel), dustLevel));
        await RunSirilAsync(Path.Combine(workDir, "export.ssf"),
            $"requires 0.99.8\nsetext fit\nload {SirilScript.Quote(final)}\nsavepng {SirilScript.Quote(fullPng)}\n", log);

        var png = fullPng + ".png";
        if (!File.Exists(fits) || !File.Exists(png))
            throw new InvalidOperationException($"Siril did not produce the processed image{(SirilProcessingService.LastSirilProblem(log.ToString()) is { } problem ? ": " + problem : "")}; see the log.");

        var hd = Path.Combine(workDir, "hd.png");
        var thumb = Path.Combine(workDir, "thumbnail.jpg");
        int width, height;
        using (var image = await Image.LoadAsync(png))
        {
            width = image.Width;
            height = image.Height;
            // Shrink only, as FitsImageService does for uploads: no box is larger than the image's longer side.
            int hdSide = Math.Min(HdMaxSide, Math.Max(width, height)), thumbSide = Math.Min(ThumbnailMaxSide, Math.Max(width, height));
            using (var copy = image.Clone(c => c.Resize(new ResizeOptions { Mode = ResizeMode.Max, Size = new Size(hdSide, hdSide) })))
                await copy.SaveAsPngAsync(hd);
            using (var copy = image.Clone(c => c.Resize(new ResizeOptions { Mode = ResizeMode.Max, Size = new Size(thumbSide, thumbSide) })))
                await copy.SaveAsJpegAsync(thumb);
        }

        var photo = new ProcessedPhoto
        {
            SpaceObjectId = spaceObjectId,
            StackId = stackId,
            FileName = $"{stack.Name} {request.Palette}.fit",
            FitsPath = _paths.ToRelative(fits)!,
            FullResPngPath = _paths.ToRelative(png)!,
            HdPngPath = _paths.ToRelative(hd)!,
            ThumbnailPath = _paths.ToRelative(thumb),
            FileSizeBytes = new FileInfo(fits).Length,
            Width = width,
            Height = height,
        };
        db.ProcessedPhotos.Add(photo);
        await db.SaveChangesAsync();
        log.AppendLine($"Processed photo {photo.Id} saved ({width}×{height}).");
        return photo.Id;
    }

    /// <summary>
    /// Siril commands that leave the palette's image loaded: a single result for OSC or a single
    /// filter, else <c>rgbcomp</c> of the palette's channels (with luminance when it has one).
    /// </summary>
    internal static string ComposeCommands(string palette, IReadOnlyDictionary<string, string> results, string outputStem)
    {
        if (results.TryGetValue(palette, out var single))
            return $"load {SirilScript.Quote(single)}";
        if (palette.Equals("OSC", StringComparison.OrdinalIgnoreCase))
        {
            var osc = results.FirstOrDefault(r => SeededChannels.IsOscCode(r.Key) || results.Count == 1).Value
                      ?? throw new InvalidOperationException("The stack has no one-shot-colour result.");
            return $"load {SirilScript.Quote(osc)}";
        }
        if (!Palettes.TryGetValue(palette, out var roles))
            throw new InvalidOperationException($"Palette '{palette}' is not supported.");
        string Need(string code) => results.TryGetValue(code, out var path)
            ? SirilScript.Quote(path)
            : throw new InvalidOperationException($"Palette {palette} needs a {code} result, which the stack does not have.");
        var rgb = $"{Need(roles.R)} {Need(roles.G)} {Need(roles.B)}";
        var compose = roles.L is null
            ? $"rgbcomp {rgb} {SirilScript.QuoteOption("-out=", outputStem)}"
            : $"rgbcomp {SirilScript.QuoteOption("-lum=", results.TryGetValue(roles.L, out var l) ? l : throw new InvalidOperationException($"Palette {palette} needs an L result."))} {rgb} {SirilScript.QuoteOption("-out=", outputStem)}";
        return compose + "\nload " + SirilScript.Quote(outputStem);
    }

    /// <summary>
    /// Colour calibration: SPCC (<c>spcc</c>) with the OSC sensor, filter, light-pollution filter and
    /// white reference the request names, else photometric (<c>pcc</c>); both with its catalogue.
    /// </summary>
    internal static string ColorCalibrationCommand(ColorCalibrationOptions colour)
    {
        var spcc = new[] { ("-oscsensor=", colour.OscSensor), ("-oscfilter=", colour.OscFilter), ("-osclpf=", colour.OscLpf), ("-whiteref=", colour.WhiteRef) }
            .Where(o => !string.IsNullOrWhiteSpace(o.Item2))
            .Select(o => $"\"{o.Item1}{o.Item2!.Trim()}\"")
            .ToList();
        var command = spcc.Count == 0 ? "pcc" : "spcc " + string.Join(' ', spcc);
        return string.IsNullOrWhiteSpace(colour.Catalog) ? command : $"{command} -catalog={colour.Catalog.Trim().ToLowerInvariant()}";
    }

    /// <summary>
    /// The stretch line: asinh with its strength and black point, the Auto GHS placeholder
    /// (<see cref="AutoGhsStretch"/>) for "ghs" with its highlight protection, otherwise autostretch
    /// (linked on request).
    /// </summary>
    internal static string StretchCommand(StretchOptions? stretch, HighlightProtectionOptions? highlights)
    {
        stretch ??= new StretchOptions();
        if (stretch.Method.Equals("ghs", StringComparison.OrdinalIgnoreCase))
            return string.Create(CultureInfo.InvariantCulture, $"autoghs{(stretch.Linked ? " -linked" : "")} {stretch.GhsShadowsClip} {stretch.GhsStretchAmount}{(highlights is null ? "" : " -hp=" + highlights.Amount.ToString(CultureInfo.InvariantCulture))}");
        return stretch.Method.Equals("asinh", StringComparison.OrdinalIgnoreCase)
            ? string.Create(CultureInfo.InvariantCulture, $"asinh {stretch.AsinhStretch} {stretch.AsinhBlackPoint}")
            : stretch.Linked ? "autostretch -linked" : "autostretch";
    }

    private async Task<string> RunSirilAsync(string scriptPath, string script, StringBuilder log)
    {
        await File.WriteAllTextAsync(scriptPath, script);
        return await RunSirilFileAsync(scriptPath, log);
    }

    private async Task<string> RunSirilFileAsync(string scriptPath, StringBuilder log)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(Math.Max(1, _settings.SirilTimeoutMinutes)));
        var output = await SirilCli.RunAsync(scriptPath, _provisioner.SirilCliPath ?? _settings.SirilPath, timeout.Token);
        log.Append(output);
        return output;
    }
}
