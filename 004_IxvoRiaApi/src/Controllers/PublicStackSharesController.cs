/*
 * Serves a stack's downloaded result photos to anyone holding a share token, without an account.
 * Each endpoint looks the share up by token and rejects unknown or expired shares.
 * Password-protected shares also need a cookie, set by the unlock endpoint, whose value matches
 * the share's unlock token. The info list, thumbnail and zip all use one filtered, ordered photo
 * query, so they agree on which photos appear and in what order. Files are streamed from disk
 * paths that the storage path resolver produces.
 */
using System.IO;
using System.IO.Compression;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using BCrypt.Net;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

[ApiController]
[Route("api/stack-shares/{token}")]
public class PublicStackSharesController : ControllerBase
{
    private readonly IxvoRiaDbContext _db;
    private readonly IStoragePathResolver _pathResolver;
    private readonly ILogger<PublicStackSharesController> _logger;
    /// <summary>
    /// Caps the unlock cookie's lifetime. Shares without an expiry get this full age, and later
    /// expiries are clamped down to it.
    /// </summary>
    private static readonly TimeSpan MaxCookieAge = TimeSpan.FromDays(30);

    public PublicStackSharesController(
        IxvoRiaDbContext db,
        IStoragePathResolver pathResolver,
        ILogger<PublicStackSharesController> logger)
    {
        _db = db;
        _pathResolver = pathResolver;
        _logger = logger;
    }

    [HttpGet("info")]
    public async Task<IActionResult> GetInfo(string token)
    {
        var share = await _db.StackShares
            .Include(s => s.Stack)
            .FirstOrDefaultAsync(s => s.Token == token);
        if (share == null) return NotFound();
        // Expired shares answer 410 with a message instead of 404, so a client can tell an expired
        // link from a wrong one.
        if (IsExpired(share)) return StatusCode(410, new { message = "This share has expired." });

        var files = new List<StackShareFile>();
        // A locked share still reports its name, password flag and creation date, but with an
        // empty file list, so a client can show a password prompt.
        if (IsUnlocked(share, token))
        {
            var resultPhotos = await LoadResultPhotosAsync(share.StackId);

            files = resultPhotos.Select(p => new StackShareFile(
                p.Id, p.Filter ?? "None", p.FileName, p.FileSizeBytes)).ToList();
        }

        return Ok(new StackSharePublicInfo(
            share.Stack.Name,
            share.PasswordHash != null,
            share.CreatedAt,
            files));
    }

    [HttpPost("unlock")]
    public async Task<IActionResult> Unlock(string token, [FromBody] UnlockRequest request)
    {
        var share = await _db.StackShares
            .FirstOrDefaultAsync(s => s.Token == token);
        if (share == null) return NotFound();
        if (IsExpired(share)) return StatusCode(410);

        if (string.IsNullOrEmpty(share.PasswordHash))
            return BadRequest(new { message = "This share is not password protected." });

        // Verification uses BCrypt's enhanced mode with SHA384, so it matches only hashes produced
        // in that same mode.
        if (!BCrypt.Net.BCrypt.Verify(request.Password, share.PasswordHash, hashType: HashType.SHA384))
            return Unauthorized(new { message = "Incorrect password." });

        // Worked through: expiry in 5 days gives a 5-day cookie, expiry in 90 days is clamped to
        // 30, and no expiry gives 30.
        var cookieAge = share.ExpiresAt.HasValue
            ? share.ExpiresAt.Value - DateTimeOffset.UtcNow
            : MaxCookieAge;
        if (cookieAge > MaxCookieAge) cookieAge = MaxCookieAge;

        var cookieName = "ixvoria_stack_share_" + token;
        // The cookie name carries the token, so several shares can be unlocked side by side. The
        // path scope makes the browser send each cookie only on that share's routes.
        Response.Cookies.Append(cookieName, share.UnlockToken, new CookieOptions
        {
            HttpOnly = true,
            SameSite = SameSiteMode.Lax,
            Path = "/api/stack-shares/" + token + "/",
            MaxAge = cookieAge,
        });

        return Ok(new { success = true });
    }

    [HttpGet("fits/{photoId:guid}")]
    public async Task<IActionResult> GetFits(string token, Guid photoId)
    {
        var gated = await GateAndLoadAsync(token);
        if (gated.Error != null)
            return gated.Error;

        // Requiring the shared stack's id stops a valid token from fetching another stack's photo
        // by guessing its id.
        var photo = await _db.Photos
            .FirstOrDefaultAsync(p => p.Id == photoId
                && p.StackId == gated.Share.StackId
                && p.DownloadStatus == DownloadStatus.Downloaded);
        if (photo == null) return NotFound();

        var absPath = _pathResolver.ToAbsolute(photo.LocalPath);
        if (string.IsNullOrEmpty(absPath) || !System.IO.File.Exists(absPath))
            return NotFound();

        // File() disposes the stream after sending it. Range processing lets clients resume or
        // fetch parts of large FITS files.
        var stream = new FileStream(absPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return File(stream, "application/fits", photo.FileName, enableRangeProcessing: true);
    }

    [HttpGet("download-all")]
    public async Task<IActionResult> DownloadAll(string token)
    {
        var gated = await GateAndLoadAsync(token);
        if (gated.Error != null)
            return gated.Error;

        var share = gated.Share;
        var resultPhotos = await LoadResultPhotosAsync(share.StackId);

        if (resultPhotos.Count == 0)
            return NotFound();

        // The stack is loaded here because GateAndLoadAsync does not include it. A missing stack
        // falls back to the name "stack".
        var stack = await _db.Stacks.FindAsync(share.StackId);
        var safeName = SanitizeForFilename(stack?.Name ?? "stack");
        var zipFileName = $"{safeName}_results.zip";
        Response.Headers.ContentDisposition = $"attachment; filename=\"{zipFileName}\"";
        Response.ContentType = "application/zip";
        // ZipArchive writes to the response body synchronously, and ASP.NET Core rejects
        // synchronous IO unless it is allowed for the request.
        HttpContext.Features.Get<IHttpBodyControlFeature>()!.AllowSynchronousIO = true;

        // Headers are set before this point because they cannot change once the body starts.
        // Disposing the archive at the end of the method writes the zip's central directory, and
        // EmptyResult then adds nothing.
        await using var archive = new ZipArchive(Response.Body, ZipArchiveMode.Create, leaveOpen: true);

        foreach (var photo in resultPhotos)
        {
            var absPath = _pathResolver.ToAbsolute(photo.LocalPath);
            // Missing files are skipped with a warning, because once earlier entries are streamed
            // the response can no longer switch to an error status.
            if (string.IsNullOrEmpty(absPath) || !System.IO.File.Exists(absPath))
            {
                _logger.LogWarning("Skipping missing file for stack share {Token}: {Path}", token, photo.LocalPath);
                continue;
            }
            // Entries are stored uncompressed, copying each file byte for byte.
            var entry = archive.CreateEntry(photo.FileName, CompressionLevel.NoCompression);
            await using var entryStream = entry.Open();
            await using var src = new FileStream(absPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            await src.CopyToAsync(entryStream);
        }

        return new EmptyResult();
    }

    [HttpGet("thumbnail")]
    public async Task<IActionResult> GetThumbnail(string token)
    {
        var share = await _db.StackShares
            .FirstOrDefaultAsync(s => s.Token == token);
        // Unlike the other endpoints, the thumbnail reports an expired share as 404, not 410.
        if (share == null || IsExpired(share)) return NotFound();
        if (!IsUnlocked(share, token))
            return Unauthorized(new { message = "Password required." });

        var resultPhotos = await LoadResultPhotosAsync(share.StackId);

        var first = resultPhotos.FirstOrDefault();
        if (first == null) return NotFound();

        // The first photo in result order serves as the stack's cover thumbnail.
        var absPath = _pathResolver.ToAbsolute(first.ThumbnailPath);
        if (string.IsNullOrEmpty(absPath) || !System.IO.File.Exists(absPath))
            return NotFound();

        var stream = new FileStream(absPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return File(stream, "image/jpeg");
    }

    /// <summary>
    /// A photo without a filter sorts under the key "zzz", after most named filters, with ties
    /// broken by file name. For example, Ha, OIII and none come out in that order.
    /// </summary>
    private async Task<List<Photo>> LoadResultPhotosAsync(Guid stackId) =>
        await _db.Photos
            .Where(p => p.StackId == stackId && p.DownloadStatus == DownloadStatus.Downloaded)
            .OrderBy(p => p.Filter ?? "zzz")
            .ThenBy(p => p.FileName)
            .ToListAsync();

    private async Task<GatedShare> GateAndLoadAsync(string token)
    {
        var share = await _db.StackShares
            .FirstOrDefaultAsync(s => s.Token == token);
        // Share is null whenever Error is set, so callers must check Error before reading Share.
        if (share == null)
            return new GatedShare(null!, NotFound());
        if (IsExpired(share))
            return new GatedShare(null!, StatusCode(410));
        if (!IsUnlocked(share, token))
            return new GatedShare(null!, Unauthorized(new { message = "Password required." }));
        return new GatedShare(share, null);
    }

    private bool IsUnlocked(StackShare share, string token)
    {
        // Only a null hash counts as an open share here.
        if (share.PasswordHash == null)
            return true;
        var cookieName = "ixvoria_stack_share_" + token;
        var cookie = Request.Cookies[cookieName];
        // A missing cookie reads as null and does not match a stored unlock token.
        return cookie == share.UnlockToken;
    }

    private static bool IsExpired(StackShare share) =>
        share.ExpiresAt.HasValue && share.ExpiresAt.Value < DateTimeOffset.UtcNow;

    private static string SanitizeForFilename(string input)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Invalid file name characters and spaces become underscores, so "M31 Ha/OIII" turns into
        // "M31_Ha_OIII". Because spaces become underscores too, the fallback catches only an empty
        // name.
        var result = new string(input.Select(c => invalid.Contains(c) || c == ' ' ? '_' : c).ToArray());
        return string.IsNullOrWhiteSpace(result) ? "stack" : result;
    }

    private record GatedShare(StackShare Share, IActionResult? Error);
}
