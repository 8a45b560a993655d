/*
 * Takes a 10-second Light exposure through a camera driver, polls the database until that frame is
 * recorded as downloaded under the given correlation id, and then reads the camera rotation from
 * its FITS headers. If the headers carry no rotation, it plate-solves a copy with Siril in a
 * throwaway work directory instead. The angle is written to the telescope only when
 * ShouldReplaceCameraRotation allows it, and project eligibility for that telescope is then
 * invalidated if an invalidator is registered. Each stage opens its own DI scope, so no DbContext
 * lives across the long waits.
 */
using System.Diagnostics;
using IxvoRia.Api.Configuration;
using IxvoRia.Api.Data;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services.Projects;
using IxvoRia.Api.Services.Provisioning;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// CapturedAt and PhotoId identify the frame the angle came from, the same pair PromoteAsync
/// compares against the stored measurement.
/// </summary>
public sealed record CameraRotationMeasurement(
    double RotationDegrees,
    DateTimeOffset CapturedAt,
    Guid PhotoId);

/// <summary>
/// Captures a Light frame through the camera,
/// waits for IxvoRia's own FITS import, plate-solves a temporary copy, and
/// promotes only the resulting orientation.
/// </summary>
public sealed class CameraRotationMeasurementService(
    IServiceScopeFactory scopeFactory,
    ActiveCaptureRegistry activeCaptures,
    ILogger<CameraRotationMeasurementService> logger)
    : ICameraRotationMeasurementService
{
    /// <summary>
    /// The progress text in CaptureAndMeasureAsync hardcodes "10-second", so changing this value
    /// needs that message changed too.
    /// </summary>
    public const double ExposureSeconds = 10.0;
    /// <summary>
    /// Bounds the polling in WaitForPhotoAsync, and the timeout message there states three minutes.
    /// </summary>
    private static readonly TimeSpan ArrivalTimeout = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Reports steps 1 to 3 out of 3 before capture, waiting and measuring. Promotion runs before
    /// the method returns, so the returned angle may not be stored if the existing measurement
    /// wins.
    /// </summary>
    public async Task<CameraRotationMeasurement> CaptureAndMeasureAsync(
        Guid telescopeId,
        Guid controllerId,
        Guid correlationId,
        ICameraOps camera,
        string targetName,
        Func<int, int, string, CancellationToken, Task>? reportProgress,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(camera);

        await ReportAsync(1, "Taking a 10-second Light frame", ct);
        // The using declaration disposes the lease only when the method returns or throws, so it
        // covers capture, waiting, measuring and promotion.
        using var leases = activeCaptures.BeginRotationValidation(telescopeId, controllerId, correlationId);

        var spec = new CaptureSpec(ExposureSeconds, null, "Light", targetName, 1, null);
        await camera.CaptureAndSaveAsync(spec, ct);

        await ReportAsync(2, "Waiting for the frame to arrive", ct);
        var photo = await WaitForPhotoAsync(correlationId, ct);

        await ReportAsync(3, "Measuring camera rotation", ct);
        var angle = await MeasureAsync(photo, correlationId, ct);

        // The null-forgiving operator holds because WaitForPhotoAsync only returns photos with a
        // non-null CapturedAt.
        await PromoteAsync(telescopeId, photo.Id, photo.CapturedAt!.Value, angle, ct);

        return new(angle, photo.CapturedAt!.Value, photo.Id);

        // When no callback is given, this returns a completed task, so each await above costs
        // nothing.
        Task ReportAsync(int completed, string message, CancellationToken token)
            => reportProgress?.Invoke(completed, 3, message, token) ?? Task.CompletedTask;
    }

    /// <summary>
    /// Polls once per second, with a fresh scope on every pass so each query is new. Among matching
    /// rows it takes the one with the earliest DiscoveredAt. Cancellation surfaces through the
    /// query or Task.Delay.
    /// </summary>
    private async Task<Photo> WaitForPhotoAsync(Guid correlationId, CancellationToken ct)
    {
        var deadline = DateTimeOffset.UtcNow + ArrivalTimeout;
        while (DateTimeOffset.UtcNow < deadline)
        {
            using var scope = scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
            // Requiring CapturedAt and LocalPath here is what lets the later steps dereference
            // them.
            var photo = await db.Photos.AsNoTracking()
                .Where(p => p.CameraRotationValidationTaskId == correlationId
                     && p.CapturedAt != null
                     && p.LocalPath != null
                     && p.DownloadStatus == DownloadStatus.Downloaded)
                .OrderBy(p => p.DiscoveredAt)
                .FirstOrDefaultAsync(ct);
            if (photo is not null)
                return photo;

            await Task.Delay(TimeSpan.FromSeconds(1), ct);
        }

        throw new TimeoutException(
            "The exposure completed, but its saved frame did not arrive in IxvoRia within three minutes.");
    }

    /// <summary>
    /// If the frame's own headers already hold a rotation, that value is returned and no solve
    /// runs. Otherwise only a copy is solved, so the imported file is never modified.
    /// </summary>
    private async Task<double> MeasureAsync(Photo photo, Guid correlationId, CancellationToken ct)
    {
        using var scope = scopeFactory.CreateScope();
        var paths = scope.ServiceProvider.GetRequiredService<IStoragePathResolver>();
        var provisioner = scope.ServiceProvider.GetRequiredService<ToolProvisioner>();
        var settings = scope.ServiceProvider.GetRequiredService<IOptions<AppSettings>>().Value;

        var captured = paths.ToAbsolute(photo.LocalPath)
            ?? throw new InvalidOperationException("The rotation-check frame has no local file.");

        var headers = FitsReader.ReadHeadersOnly(captured);
        if (MetadataIndexingService.ExtractCameraRotationDegrees(headers) is { } existing)
            return existing;

        // The "N" format gives the correlation id as 32 hex digits without hyphens, so concurrent
        // checks get separate directories.
        var workDir = Path.Combine(paths.BasePath, "processing", "rotation-validation", correlationId.ToString("N"));
        Directory.CreateDirectory(workDir);
        var input = Path.Combine(workDir, "input.fit");
        var solvedBase = Path.Combine(workDir, "solved");
        var script = Path.Combine(workDir, "solve.ssf");
        // Overwrite is on so a leftover input from an earlier run with the same id is replaced.
        File.Copy(captured, input, true);

        // GetService returns null when the provisioner is not registered. A null catalogue path
        // changes both the script and the failure wording.
        var catalog = scope.ServiceProvider.GetService<Services.Provisioning.GaiaCatalogProvisioner>()
            ?.AstrometricCatalogPath;
        var setLocal = SirilScript.SetLocalCatalogue(catalog);
        // Paths use forward slashes, and the catalogue line is omitted when empty. With setext
        // fit, the solved frame is written as solvedBase plus ".fit", which is the file checked
        // afterwards.
        await File.WriteAllTextAsync(script,
            $"requires 1.4.0{Environment.NewLine}" +
            $"setext fit{Environment.NewLine}" +
            (setLocal.Length > 0 ? setLocal + Environment.NewLine : string.Empty) +
            $"load \"{input.Replace("\\", "/")}\"{Environment.NewLine}" +
            $"platesolve{Environment.NewLine}" +
            $"save \"{solvedBase.Replace("\\", "/")}\"{Environment.NewLine}", ct);

        try
        {
            var sirilOutput = await RunSirilAsync(script, provisioner, settings, ct);
            var solved = solvedBase + ".fit";
            // A missing solved file means the solve failed even though RunSirilAsync accepted the
            // exit code.
            if (!File.Exists(solved))
                throw new InvalidOperationException(DescribeSolveFailure(sirilOutput, catalog));

            var solvedHeaders = FitsReader.ReadHeadersOnly(solved);
            return MetadataIndexingService.ExtractCameraRotationDegrees(solvedHeaders)
                ?? throw new InvalidOperationException("The plate solve completed, but no usable camera orientation was written to the result.");
        }
        finally
        {
            // Cleanup failures are only logged, so they never hide the measured angle or the
            // exception already in flight.
            try { Directory.Delete(workDir, true); }
            catch (Exception ex) { logger.LogDebug(ex, "Could not remove rotation-check workspace {Path}", workDir); }
        }
    }

    // The last matching error line is the cause users can act on.
    private static string DescribeSolveFailure(string sirilOutput, string? catalogPath)
    {
        // Trimming each piece also drops the '\r' from CRLF output. When no line matches,
        // LastOrDefault yields null.
        var cause = sirilOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .LastOrDefault(line =>
                line.Contains("Plate solving failed", StringComparison.OrdinalIgnoreCase)
                || line.Contains("unable to retrieve the remote catalogue", StringComparison.OrdinalIgnoreCase)
                || line.Contains("Server unreachable", StringComparison.OrdinalIgnoreCase));
        // For example, "log: Server unreachable" becomes "Plate solving failed: Server
        // unreachable".
        var message = string.IsNullOrEmpty(cause)
            ? "Plate solving did not produce a solved frame."
            : "Plate solving failed: " + cause.Replace("log:", string.Empty).Trim();

        return catalogPath is null
            ? message + " The local star catalogue is not installed yet, so Siril had to use its online catalogue; " +
              "check the \"Downloading star catalogue\" task."
            : message;
    }

    /// <summary>
    /// Uses the provisioned Siril CLI if there is one, else the configured path. On a Raspberry Pi
    /// with xvfb-run present, it runs "xvfb-run --auto-servernum &lt;exe&gt; -s &lt;script&gt;".
    /// Exit codes 0 and 1 return the combined stdout and stderr, and higher codes throw with that
    /// output.
    /// </summary>
    internal static async Task<string> RunSirilAsync(
        string script,
        ToolProvisioner provisioner,
        AppSettings settings,
        CancellationToken ct)
    {
        var exe = provisioner.SirilCliPath ?? settings.SirilPath;
        var xvfb = RuntimeEnvironment.IsRaspberryPi && File.Exists("/usr/bin/xvfb-run");
        var info = new ProcessStartInfo
        {
            FileName = xvfb ? "xvfb-run" : exe,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        if (xvfb)
        {
            info.ArgumentList.Add("--auto-servernum");
            info.ArgumentList.Add(exe);
        }
        info.ArgumentList.Add("-s");
        info.ArgumentList.Add(script);

        using var process = new Process { StartInfo = info };
        process.Start();
        // Both streams are drained before waiting, so a child that fills a pipe buffer cannot
        // block forever.
        var stdout = process.StandardOutput.ReadToEndAsync(ct);
        var stderr = process.StandardError.ReadToEndAsync(ct);
        try
        {
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // Killing the whole tree also ends Siril when it was started under xvfb-run.
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
            throw;
        }

        var output = await stdout + Environment.NewLine + await stderr;
        if (process.ExitCode > 1)
            throw new InvalidOperationException(
                $"Siril could not plate-solve the verification frame (exit {process.ExitCode}). {output.Trim()}");

        return output;
    }

    /// <summary>
    /// SingleAsync throws if the telescope row is gone. Whether to overwrite is decided from the
    /// stored capture time and photo id versus the new ones.
    /// </summary>
    private async Task PromoteAsync(Guid telescopeId, Guid photoId, DateTimeOffset capturedAt, double angle, CancellationToken ct)
    {
        using var scope = scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        var telescope = await db.Telescopes.SingleAsync(t => t.Id == telescopeId, ct);
        if (!MetadataIndexingService.ShouldReplaceCameraRotation(
                telescope.CameraRotationCapturedAt,
                telescope.CameraRotationPhotoId,
                capturedAt,
                photoId))
            return;

        telescope.CameraRotationDegrees = angle;
        telescope.CameraRotationCapturedAt = capturedAt;
        telescope.CameraRotationPhotoId = photoId;
        await db.SaveChangesAsync(ct);
        var invalidator = scope.ServiceProvider.GetService<ProjectEligibilityInvalidator>();
        if (invalidator is not null)
            await invalidator.InvalidateTelescopeAsync(telescopeId, ct);
    }
}
