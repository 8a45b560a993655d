/*
 * Serves the sky-survey data over HTTP: one status summary plus endpoints that stream the cached
 * whole-sky image, per-object images and HiPS assets from disk. The status response builds
 * versioned URLs from cache timestamps, so a refreshed cache yields new URLs while the files
 * themselves are sent with year-long immutable caching. HiPS requests must first pass the HiPS
 * service's path checks, then are fetched or cached to disk before streaming. The ranged variant
 * also answers "properties" with text generated for the requested order range.
 */
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Services;
using Microsoft.AspNetCore.Mvc;

namespace IxvoRia.Api.Controllers;

[ApiController]
[Route("api/sky-survey")]
public sealed class SkySurveyController : ControllerBase
{
    private const string SurveyName = "DSS2 Color";
    private const string Attribution = "Digitized Sky Survey — STScI/NASA; color and HiPS by CDS";
    private const string SourceUrl = "https://alasky.cds.unistra.fr/MocServer/query?ID=CDS%2FP%2FDSS2%2Fcolor&fmt=html&get=record";

    private readonly SkySurveyImageService _surveyImages;
    private readonly SkySurveyHipsService _hipsSurvey;

    public SkySurveyController(SkySurveyImageService surveyImages, SkySurveyHipsService hipsSurvey)
    {
        _surveyImages = surveyImages;
        _hipsSurvey = hipsSurvey;
    }

    [HttpGet("status")]
    public ActionResult<SkySurveyStatusResponse> GetStatus()
    {
        var status = _surveyImages.GetStatus();
        // Unix seconds of the cache time become the v query value, so each re-download changes the
        // URL; when the image is unavailable the URL stays null.
        var version = status.CachedAt?.ToUnixTimeSeconds();
        var imageUrl = status.Available ? $"/api/sky-survey/image?v={version}" : null;
        var objectCacheStatus = _surveyImages.GetObjectCacheStatus();
        var hipsStatus = _hipsSurvey.GetStatus();
        // Ids are escaped so any slash or space stays inside the single {id} segment that
        // GetObjectImage matches, and each object is versioned by its own cache time.
        var objects = _surveyImages.GetAvailableObjects()
            .Select(item => new SkySurveyObjectResponse(
                item.Id,
                item.Name,
                item.RaDeg,
                item.DecDeg,
                item.FieldOfViewDeg,
                $"/api/sky-survey/objects/{Uri.EscapeDataString(item.Id)}?v={item.CachedAt.ToUnixTimeSeconds()}"))
            .ToArray();
        // Arguments are positional, so their order must match the SkySurveyStatusResponse
        // constructor exactly.
        return Ok(new SkySurveyStatusResponse(
            status.Available,
            status.Downloading,
            imageUrl,
            SurveyName,
            Attribution,
            SourceUrl,
            status.SizeBytes,
            status.CachedAt,
            status.Error,
            objectCacheStatus.Downloading,
            objectCacheStatus.Available,
            objectCacheStatus.Total,
            objectCacheStatus.Error,
            hipsStatus.Available,
            hipsStatus.Downloading,
            "/api/sky-survey/hips",
            hipsStatus.CachedAssets,
            hipsStatus.MaxOrder,
            hipsStatus.Error,
            objects));
    }

    /// <summary>
    /// The catch-all {**path} keeps slashes, so nested asset paths arrive as one string for the
    /// allow check.
    /// </summary>
    [HttpGet("hips/{**path}")]
    public async Task<IActionResult> GetHipsAsset(string path, CancellationToken cancellationToken)
    {
        if (!_hipsSurvey.IsAllowedAsset(path))
        {
            return NotFound();
        }

        return await ServeHipsAssetAsync(path, cancellationToken);
    }

    /// <summary>
    /// The int constraints mean non-numeric orders never match this route and end in a 404.
    /// </summary>
    [HttpGet("hips-range/{minOrder:int}/{maxOrder:int}/{**path}")]
    public async Task<IActionResult> GetRangedHipsAsset(int minOrder, int maxOrder, string path, CancellationToken cancellationToken)
    {
        if (!_hipsSurvey.IsAllowedAssetForOrderRange(path, minOrder, maxOrder))
        {
            return NotFound();
        }

        // The properties file is produced per order range rather than read from the cache, and the
        // name is matched case-insensitively.
        if (string.Equals(path, "properties", StringComparison.OrdinalIgnoreCase))
        {
            var properties = await _hipsSurvey.GetPropertiesForOrderRangeAsync(minOrder, maxOrder, cancellationToken);
            if (properties is null)
            {
                return NotFound();
            }

            // 31536000 seconds is 365 days; immutable tells clients not to revalidate within that
            // time.
            Response.Headers.CacheControl = "public, max-age=31536000, immutable";
            return Content(properties, "text/plain; charset=utf-8");
        }

        return await ServeHipsAssetAsync(path, cancellationToken);
    }

    private async Task<IActionResult> ServeHipsAssetAsync(string path, CancellationToken cancellationToken)
    {
        // Null means the service would not or could not supply the asset; the existence check also
        // covers a path that no longer exists on disk.
        var assetPath = await _hipsSurvey.GetOrCacheAssetAsync(path, cancellationToken);
        if (assetPath is null || !System.IO.File.Exists(assetPath))
        {
            return NotFound();
        }

        var file = new FileInfo(assetPath);
        Response.Headers.CacheControl = "public, max-age=31536000, immutable";
        Response.Headers.LastModified = file.LastWriteTimeUtc.ToString("R");
        // ETag joins size and write time in hex, e.g. a 1024-byte file gives "400-…", so rewriting
        // the file changes the tag.
        Response.Headers.ETag = $"\"{file.Length:x}-{file.LastWriteTimeUtc.Ticks:x}\"";
        return PhysicalFile(assetPath, ContentTypeFor(path), enableRangeProcessing: true);
    }

    /// <summary>
    /// The extension is lowercased before matching, so ".JPG" maps to image/jpeg; unknown or
    /// missing extensions fall back to UTF-8 plain text.
    /// </summary>
    private static string ContentTypeFor(string path)
        => System.IO.Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".fits" => "application/fits",
            _ => "text/plain; charset=utf-8"
        };

    [HttpGet("image")]
    public IActionResult GetImage()
    {
        var status = _surveyImages.GetStatus();
        // Both the status flag and the file on disk must be present, so a stale flag still yields
        // 404.
        if (!status.Available || !System.IO.File.Exists(_surveyImages.ImagePath))
        {
            return NotFound();
        }

        var file = new FileInfo(_surveyImages.ImagePath);
        Response.Headers.CacheControl = "public, max-age=31536000, immutable";
        Response.Headers.LastModified = file.LastWriteTimeUtc.ToString("R");
        Response.Headers.ETag = $"\"{file.Length:x}-{file.LastWriteTimeUtc.Ticks:x}\"";

        return PhysicalFile(
            _surveyImages.ImagePath,
            "image/jpeg",
            enableRangeProcessing: true);
    }

    [HttpGet("objects/{id}")]
    public IActionResult GetObjectImage(string id)
    {
        // A false result or a null image both give 404.
        if (!_surveyImages.TryGetObjectImage(id, out var objectImage) || objectImage is null)
        {
            return NotFound();
        }

        var file = new FileInfo(objectImage.FilePath);
        Response.Headers.CacheControl = "public, max-age=31536000, immutable";
        Response.Headers.LastModified = file.LastWriteTimeUtc.ToString("R");
        Response.Headers.ETag = $"\"{file.Length:x}-{file.LastWriteTimeUtc.Ticks:x}\"";

        return PhysicalFile(
            objectImage.FilePath,
            "image/jpeg",
            enableRangeProcessing: true);
    }
}
