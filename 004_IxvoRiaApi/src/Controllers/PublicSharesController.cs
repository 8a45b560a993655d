/*
 * Serves public, token-addressed access to one shared photo: its metadata, a thumbnail, a cached
 * JPEG preview, the raw FITS data and a download. Each action first looks up the PhotoShare by
 * Token and rejects unknown or expired shares before touching any file. Password-protected shares
 * are opened through Unlock, which sets a per-token HttpOnly cookie holding the share's
 * UnlockToken. The file endpoints then compare that cookie with the stored value via IsUnlocked or
 * GateAndLoadAsync. Stored photo paths are turned into absolute paths by the injected resolver.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

[ApiController]
[Route("api/shares/{token}")]
public class PublicSharesController : ControllerBase
{
    private readonly IxvoRiaDbContext _db;
    private readonly IStoragePathResolver _pathResolver;

    public PublicSharesController(IxvoRiaDbContext db, IStoragePathResolver pathResolver, ILogger<PublicSharesController> logger)
    {
        _db = db;
        _pathResolver = pathResolver;
    }

    [HttpGet("info")]
    public async Task<IActionResult> GetInfo(string token)
    {
        var share = await _db.PhotoShares
            .Include(s => s.Photo).ThenInclude(p => p.PhotoBucket)
            .FirstOrDefaultAsync(s => s.Token == token);

        if (share is null)
            return NotFound();

        if (IsExpired(share))
            return StatusCode(410, new { message = "This share has expired." });

        // The photo's own filter wins, the bucket's filter is the fallback, and the result may
        // still be null.
        var filter = share.Photo.Filter ?? share.Photo.PhotoBucket?.Filter;

        return Ok(new SharePublicInfo(
            share.Photo.FileName,
            filter,
            share.PasswordHash is not null,
            share.Photo.FileSizeBytes,
            share.CreatedAt));
    }

    [HttpPost("unlock")]
    public async Task<IActionResult> Unlock(string token, [FromBody] UnlockRequest request)
    {
        var share = await _db.PhotoShares.FirstOrDefaultAsync(s => s.Token == token);
        if (share is null)
            return NotFound();

        if (IsExpired(share))
            return StatusCode(410);

        // A null or empty hash means no password, so this returns 400 and sets no cookie.
        if (string.IsNullOrEmpty(share.PasswordHash))
            return BadRequest(new { message = "This share is not password protected." });

        // Verify hashes the submitted password with the salt stored inside the BCrypt hash and
        // compares the results.
        if (!BCrypt.Net.BCrypt.Verify(request.Password, share.PasswordHash))
            return Unauthorized(new { message = "Incorrect password." });

        // Cookie lifetime is bounded by both the share's expiry and MaxCookieAge.
        var cookieAge = share.ExpiresAt.HasValue
            ? share.ExpiresAt.Value - DateTimeOffset.UtcNow
            : MaxCookieAge;
        // For example, a share expiring in 3 days gets a 3-day cookie, while one expiring in 90
        // days, or never, is capped at 30 days.
        if (cookieAge > MaxCookieAge)
            cookieAge = MaxCookieAge;

        // Both the cookie name and its Path include the token, so unlocking one share does not
        // unlock another. The value is the UnlockToken, not the password.
        Response.Cookies.Append(
            $"ixvoria_share_{token}",
            share.UnlockToken,
            new CookieOptions
            {
                HttpOnly = true,
                SameSite = SameSiteMode.Lax,
                Path = $"/api/shares/{token}/",
                MaxAge = cookieAge
            });

        return Ok(new { unlocked = true });
    }

    [HttpGet("thumbnail")]
    public async Task<IActionResult> GetThumbnail(string token)
    {
        var share = await _db.PhotoShares
            .Include(s => s.Photo)
            .FirstOrDefaultAsync(s => s.Token == token);

        if (share is null) return NotFound();
        // Here an expired share answers 404, whereas GetInfo and GateAndLoadAsync answer 410.
        if (IsExpired(share)) return NotFound();
        if (!IsUnlocked(share, token))
            return Unauthorized(new { message = "Password required." });

        var thumbPath = _pathResolver.ToAbsolute(share.Photo.ThumbnailPath);
        if (string.IsNullOrEmpty(thumbPath) || !System.IO.File.Exists(thumbPath))
            return NotFound();

        // File() takes ownership of the stream and disposes it after the response is written.
        var stream = new FileStream(thumbPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return File(stream, "image/jpeg");
    }

    [HttpGet("preview")]
    public async Task<IActionResult> GetPreview(string token)
    {
        var share = await _db.PhotoShares
            .Include(s => s.Photo)
            .FirstOrDefaultAsync(s => s.Token == token);

        if (share is null) return NotFound();
        if (IsExpired(share)) return NotFound();
        if (!IsUnlocked(share, token))
            return Unauthorized(new { message = "Password required." });

        var localPath = _pathResolver.ToAbsolute(share.Photo.LocalPath);
        if (string.IsNullOrEmpty(localPath) || !System.IO.File.Exists(localPath))
            return NotFound();

        var previewDir = Path.Combine(_pathResolver.BasePath, ".share-previews");
        Directory.CreateDirectory(previewDir);

        // Previews are cached per token. PreviewVersion is part of the file name, so changing it
        // stops existing cached files from matching and forces regeneration.
        var previewPath = Path.Combine(previewDir, $"{token}_v{PreviewVersion}.jpg");

        // Only on a cache miss is the FITS file read and a preview written. Later requests stream
        // the file already on disk.
        if (!System.IO.File.Exists(previewPath))
        {
            var image = FitsReader.Read(localPath);
            ThumbnailGenerator.GeneratePreview(image, previewPath);
        }

        var stream = new FileStream(previewPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return File(stream, "image/jpeg");
    }

    [HttpGet("fits")]
    public async Task<IActionResult> GetFits(string token)
    {
        // GateAndLoadAsync performs the lookup, expiry, file-existence and unlock checks. Share is
        // non-null exactly when Error is null.
        var gate = await GateAndLoadAsync(token);
        if (gate.Error is not null) return gate.Error;
        var share = gate.Share!;

        // The null-forgiving operator relies on the gate having already confirmed that this path
        // resolves to an existing file.
        var path = _pathResolver.ToAbsolute(share.Photo.LocalPath)!;
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Range processing lets clients fetch byte ranges of the FITS file, answered as 206
        // partial responses.
        return File(stream, "application/fits", share.Photo.FileName, enableRangeProcessing: true);
    }

    [HttpGet("download")]
    public async Task<IActionResult> Download(string token)
    {
        var gate = await GateAndLoadAsync(token);
        if (gate.Error is not null) return gate.Error;
        var share = gate.Share!;

        var path = _pathResolver.ToAbsolute(share.Photo.LocalPath)!;
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The attachment disposition makes browsers save the file instead of displaying it.
        Response.Headers.ContentDisposition = $"attachment; filename=\"{share.Photo.FileName}\"";
        return File(stream, "application/octet-stream", share.Photo.FileName);
    }

    /// <summary>
    /// The checks run in a fixed order: 404 for an unknown token, 410 if expired, 404 if the file
    /// is missing, then 401 if still locked.
    /// </summary>
    private async Task<GatedShare> GateAndLoadAsync(string token)
    {
        var share = await _db.PhotoShares
            .Include(s => s.Photo)
            .FirstOrDefaultAsync(s => s.Token == token);

        if (share is null)
            return new GatedShare(null, NotFound());

        if (IsExpired(share))
            return new GatedShare(null, StatusCode(410));

        var path = _pathResolver.ToAbsolute(share.Photo.LocalPath);
        if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
            return new GatedShare(null, NotFound());

        if (share.PasswordHash is not null)
        {
            var cookieName = $"ixvoria_share_{token}";
            var cookieValue = Request.Cookies[cookieName];
            // This is an ordinal string comparison. An absent cookie reads as null.
            if (cookieValue != share.UnlockToken)
                return new GatedShare(null, Unauthorized(new { message = "Password required." }));
        }

        return new GatedShare(share, null);
    }

    /// <summary>
    /// A share without ExpiresAt never expires. An expiry equal to the current instant still counts
    /// as live.
    /// </summary>
    private static bool IsExpired(PhotoShare share) =>
        share.ExpiresAt.HasValue && share.ExpiresAt.Value < DateTimeOffset.UtcNow;

    /// <summary>
    /// Uses the same cookie test as GateAndLoadAsync and is always true for shares that have no
    /// password hash.
    /// </summary>
    private bool IsUnlocked(PhotoShare share, string token) =>
        share.PasswordHash is null || Request.Cookies[$"ixvoria_share_{token}"] == share.UnlockToken;

    private static readonly TimeSpan MaxCookieAge = TimeSpan.FromDays(30);

    private const int PreviewVersion = 7;

    /// <summary>
    /// Each return sets exactly one of the two values: a loaded share or an error result.
    /// </summary>
    private record GatedShare(PhotoShare? Share, IActionResult? Error);
}
