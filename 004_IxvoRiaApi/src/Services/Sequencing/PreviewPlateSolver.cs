/*
 * Solves a preview image to the sky coordinates of its centre with Siril and a local catalogue.
 * SolveAsync writes the image and a generated script into a fresh temporary directory under a
 * one-slot gate, runs Siril, and reads only the headers of the saved FITS result.
 * BuildSolveCommand supplies the script's solve line, and ReadSolvedCenter returns null for any
 * result it cannot vouch for.
 */
using IxvoRia.Api.Configuration;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Services.Provisioning;
using Microsoft.Extensions.Options;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// Solves a temporary stretched-PNG of a currently framed camera preview. It deliberately does not create
/// observation or vision records. Siril with a local catalogue needs no external web service; the caller
/// supplies the image-scale hint so Siril can find the right star field faster.
/// </summary>
public sealed class PreviewPlateSolver(
    IServiceScopeFactory scopes,
    ILogger<PreviewPlateSolver> logger) : IPreviewPlateSolver
{
    // One solve at a time; concurrent requests wait their turn.
    private readonly SemaphoreSlim gate = new(1, 1);

    /// <summary>
    /// Returns null when Siril writes no solved file or the headers fail ReadSolvedCenter's checks.
    /// Throws for bad hints, a missing catalogue or cancellation.
    /// </summary>
    public async Task<ObjectCoordinates?> SolveAsync(byte[] image, ObjectCoordinates hint, double focalLengthMm, double pixelSizeMicrons, CancellationToken ct)
    {
        if (image.Length == 0 || !double.IsFinite(focalLengthMm) || focalLengthMm <= 0 ||
            !double.IsFinite(pixelSizeMicrons) || pixelSizeMicrons <= 0)
        {
            throw new ArgumentException("Preview pixels and positive finite image-scale hints are required.");
        }

        // The wait sits outside the try, so a cancelled wait never reaches the finally and never
        // releases a slot it did not take.
        await gate.WaitAsync(ct);
        string? directory = null;
        try
        {
            using var scope = scopes.CreateScope();
            var provisioner = scope.ServiceProvider.GetRequiredService<ToolProvisioner>();
            var settings = scope.ServiceProvider.GetRequiredService<IOptions<AppSettings>>().Value;
            var gaia = scope.ServiceProvider.GetRequiredService<GaiaCatalogProvisioner>();
            var catalog = gaia.AstrometricCatalogPath;
            // An empty path means the catalogue is not available yet, so the solve is refused
            // rather than attempted.
            if (string.IsNullOrEmpty(catalog))
            {
                throw new InvalidOperationException("IxvoRia's local star catalogue is not ready. Wait for its download before centering verification.");
            }

            directory = Directory.CreateTempSubdirectory("ixvoria-preview-solve-").FullName;
            var input = Path.Combine(directory, "preview.png");
            var output = Path.Combine(directory, "solved.fit");
            var script = Path.Combine(directory, "solve.ssf");
            await File.WriteAllBytesAsync(input, image, ct);
            // The script sets FITS as the save extension, points Siril at the local catalogue,
            // loads the PNG, solves it and saves solved.fit. The existence of that file is the
            // success signal checked below.
            await File.WriteAllTextAsync(script,
                "requires 1.4.0\nsetext fit\n" + SirilScript.SetLocalCatalogue(catalog) + "\nload \"" +
                SirilScript.Fwd(input) + "\"\n" + BuildSolveCommand(hint, focalLengthMm, pixelSizeMicrons) +
                "\nsave \"" + SirilScript.Fwd(output) + "\"\n", ct);

            var sirilOutput = await CameraRotationMeasurementService.RunSirilAsync(script, provisioner, settings, ct);
            if (!File.Exists(output))
            {
                logger.LogWarning("Preview plate solve produced no solution: {Output}", sirilOutput);
                return null;
            }
            return ReadSolvedCenter(FitsReader.ReadHeadersOnly(output));
        }
        finally
        {
            // Cleanup failures are logged, not thrown, so they cannot replace the solve result or
            // the original exception.
            if (directory is not null)
            {
                try { Directory.Delete(directory, recursive: true); }
                catch (Exception cleanupError) { logger.LogWarning(cleanupError, "Could not remove preview solve workspace {Path}", directory); }
            }
            gate.Release();
        }
    }

    internal static string BuildSolveCommand(ObjectCoordinates hint, double focal, double pixel)
    {
        // Invariant formatting writes a decimal point in every culture. RA is sent in degrees, so
        // a 5.5 h hint is written as 82.5.
        return FormattableString.Invariant(
            $"platesolve {hint.RaHours * 15.0:R},{hint.DecDegrees:R} -force -focal={focal:R} -pixelsize={pixel:R} -noflip -order=1 -nocrop");
    }

    internal static ObjectCoordinates? ReadSolvedCenter(List<FitsReader.FitsHeader> headers)
    {
        if (headers is null)
        {
            return null;
        }

        var raDegrees = FitsReader.FindDoubleHeader(headers, "CRVAL1");
        var decDegrees = FitsReader.FindDoubleHeader(headers, "CRVAL2");
        // Only a TAN projection with finite, in-range reference coordinates and a readable camera
        // rotation counts as a solution.
        if (FitsReader.FindHeader(headers, "CTYPE1")?.Value?.Trim() != "RA---TAN" ||
            FitsReader.FindHeader(headers, "CTYPE2")?.Value?.Trim() != "DEC--TAN" ||
            raDegrees is not { } ra || decDegrees is not { } dec ||
            !double.IsFinite(ra) || !double.IsFinite(dec) || ra is < 0 or >= 360 || dec is < -90 or > 90 ||
            MetadataIndexingService.ExtractCameraRotationDegrees(headers) is null)
        {
            return null;
        }

        var width = FitsReader.FindDoubleHeader(headers, "NAXIS1");
        var height = FitsReader.FindDoubleHeader(headers, "NAXIS2");
        var referenceX = FitsReader.FindDoubleHeader(headers, "CRPIX1");
        var referenceY = FitsReader.FindDoubleHeader(headers, "CRPIX2");
        // CRVAL is the sky position of the reference pixel, so it is the image centre only when
        // CRPIX lies at the centre. FITS pixels are 1-based, so for a width of 1920 the centre is
        // 960.5 and CRPIX1 must fall between 959.5 and 961.5.
        if (width is not > 0 || height is not > 0 || referenceX is null || referenceY is null ||
            !double.IsFinite(referenceX.Value) || !double.IsFinite(referenceY.Value) ||
            Math.Abs(referenceX.Value - ((width.Value + 1) / 2)) > 1 ||
            Math.Abs(referenceY.Value - ((height.Value + 1) / 2)) > 1)
        {
            return null;
        }
        return new ObjectCoordinates(ra / 15.0, dec, "J2000");
    }
}
