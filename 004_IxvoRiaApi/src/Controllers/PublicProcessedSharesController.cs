/*
 * Serves one processed photo to anonymous callers by share token: metadata, thumbnail, preview,
 * and HD PNG, full PNG or FITS files. Every endpoint loads the share by token and checks expiry
 * with IsExpired. The preview and download endpoints go through GateAndLoadAsync, which, for
 * password-protected shares, also needs a cookie matching the share's UnlockToken. Unlock verifies
 * the password with BCrypt and sets that cookie, so it must succeed before those endpoints serve a
 * protected share. Per-share Allow flags then pick which formats are served, and files are read
 * from disk through the path resolver.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Services;
using IxvoRia.Api.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

/// <summary>
/// Public access to processed photo shares (Sharing Accounts).
/// </summary>
[ApiController]
[Route("api/processed-shares/{token}")]
public class PublicProcessedSharesController : ControllerBase
{
    /// <summary>
    /// Caps the unlock cookie's lifetime, and is the lifetime used when the share has no expiry.
    /// </summary>
    private static readonly TimeSpan MaxCookieAge = TimeSpan.FromDays(30);

    private readonly IxvoRiaDbContext db;
    private readonly IStoragePathResolver pathResolver;

    public PublicProcessedSharesController(IxvoRiaDbContext db, IStoragePathResolver pathResolver)
    {
        this.db = db;
        this.pathResolver = pathResolver;
    }

    /// <summary>Public metadata for a photo share (no files served here).</summary>
    [HttpGet("info")]
    public async Task<IActionResult> GetInfo(string token)
    {
        // Expired shares get 410 with a message here; only whether a PasswordHash exists is
        // returned, never the hash.
        var share = await db.ProcessedPhotoShares
            .Include(s => s.ProcessedPhoto)
            .FirstOrDefaultAsync(s => s.Token == token);
            
        if (share == null) return NotFound();
        if (IsExpired(share)) return StatusCode(StatusCodes.Status410Gone, new ApiError("This share has expired."));
        
        var photo = share.ProcessedPhoto;
        
        return Ok(new ProcessedSharePublicInfo(
            photo.FileName,
            photo.Description,
            share.PasswordHash != null,
            photo.FileSizeBytes,
            photo.Width,
            photo.Height,
            share.AllowFits,
            share.AllowHdPng,
            share.AllowFullPng,
            share.CreatedAt
        ));
    }

    [HttpPost("unlock")]
    public async Task<IActionResult> Unlock(string token, [FromBody] UnlockRequest request)
    {
        // No Include here, since only fields on the share itself are read.
        var share = await db.ProcessedPhotoShares
            .FirstOrDefaultAsync(s => s.Token == token);
            
        if (share == null) return NotFound();
        if (IsExpired(share)) return StatusCode(StatusCodes.Status410Gone);
        // Shares without a hash are answered with 400 instead of being unlocked.
        if (string.IsNullOrEmpty(share.PasswordHash)) return BadRequest(new ApiError("This share is not password protected."));

        if (!BCrypt.Net.BCrypt.Verify(request.Password, share.PasswordHash))
            return Unauthorized(new ApiError("Incorrect password."));

        // Cookie lasts until the share expires, capped at MaxCookieAge: expiry in 5 days gives 5
        // days, in 90 days gives 30, none gives 30.
        var cookieLifetime = share.ExpiresAt.HasValue ? share.ExpiresAt.Value - DateTimeOffset.UtcNow : MaxCookieAge;
        if (cookieLifetime > MaxCookieAge) cookieLifetime = MaxCookieAge;

        // Naming the cookie by token and limiting its Path to this share's routes keeps cookies of
        // different shares apart; the value is what GateAndLoadAsync compares against.
        Response.Cookies.Append("ixvoria_share_" + token, share.UnlockToken, new CookieOptions
        {
            HttpOnly = true,
            SameSite = SameSiteMode.Lax,
            Path = $"/api/processed-shares/{token}/",
            MaxAge = cookieLifetime
        });

        return Ok(new DataResult<bool>(true));
    }

    [HttpGet("thumbnail")]
    public async Task<IActionResult> GetThumbnail(string token)
    {
        var share = await db.ProcessedPhotoShares
            .Include(s => s.ProcessedPhoto)
            .FirstOrDefaultAsync(s => s.Token == token);
            
        // Not gated by password; a missing or expired share both give 404 here.
        if (share == null || IsExpired(share)) return NotFound();

        var photo = share.ProcessedPhoto;
        // The resolver may return null; that and a missing file both give 404.
        var path = pathResolver.ToAbsolute(photo.ThumbnailPath);
        if (path == null || !System.IO.File.Exists(path))
            return NotFound();

        return PhysicalFile(path, "image/jpeg");
    }

    /// <summary>
    /// Preview serves the HD PNG file where AllowHdPng permits it, and the thumbnail otherwise.
    /// </summary>
    [HttpGet("preview")]
    public async Task<IActionResult> GetPreview(string token)
    {
        var gated = await GateAndLoadAsync(token);
        if (gated.Error != null) return gated.Error;

        var share = gated.Share!;

        var photo = share.ProcessedPhoto;
        // The same AllowHdPng flag picks both the file and its content type below, so the two stay
        // matched.
        var path = pathResolver.ToAbsolute(share.AllowHdPng ? photo.HdPngPath : photo.ThumbnailPath);
        if (path == null || !System.IO.File.Exists(path))
            return NotFound();

        return PhysicalFile(path, share.AllowHdPng ? "image/png" : "image/jpeg");
    }

    [HttpGet("hd")]
    public async Task<IActionResult> GetHdPng(string token)
    {
        var gated = await GateAndLoadAsync(token);
        if (gated.Error != null) return gated.Error;

        var share = gated.Share!;
        // The password gate above runs first, so a locked share gets 401 even for a format it does
        // not allow.
        if (!share.AllowHdPng)
            return StatusCode(StatusCodes.Status403Forbidden, new ApiError("HD PNG is not available for this share."));

        var photo = share.ProcessedPhoto;
        var path = pathResolver.ToAbsolute(photo.HdPngPath);
        if (path == null || !System.IO.File.Exists(path))
            return NotFound();

        return PhysicalFile(path, "image/png");
    }

    [HttpGet("full")]
    public async Task<IActionResult> GetFullPng(string token)
    {
        var gated = await GateAndLoadAsync(token);
        if (gated.Error != null) return gated.Error;

        var share = gated.Share!;
        if (!share.AllowFullPng)
            return StatusCode(StatusCodes.Status403Forbidden, new ApiError("Full resolution PNG is not available for this share."));

        var photo = share.ProcessedPhoto;
        var path = pathResolver.ToAbsolute(photo.FullResPngPath);
        if (path == null || !System.IO.File.Exists(path))
            return NotFound();

        return PhysicalFile(path, "image/png");
    }

    [HttpGet("fits")]
    public async Task<IActionResult> GetFits(string token)
    {
        var gated = await GateAndLoadAsync(token);
        if (gated.Error != null) return gated.Error;

        var share = gated.Share!;
        if (!share.AllowFits)
            return StatusCode(StatusCodes.Status403Forbidden, new ApiError("FITS download is not available for this share."));

        var photo = share.ProcessedPhoto;
        var path = pathResolver.ToAbsolute(photo.FitsPath);
        if (path == null || !System.IO.File.Exists(path))
            return NotFound();

        // Sent as an attachment named after the photo's FileName, with range requests enabled so
        // clients can fetch parts or resume.
        return PhysicalFile(path, "application/octet-stream", photo.FileName, enableRangeProcessing: true);
    }

    /// <summary>
    /// Exactly one member is set: Error on failure, Share on success; callers return Error first,
    /// then read Share.
    /// </summary>
    private record GatedShare(ProcessedPhotoShare? Share, IActionResult? Error);

    private async Task<GatedShare> GateAndLoadAsync(string token)
    {
        var share = await db.ProcessedPhotoShares
            .Include(s => s.ProcessedPhoto)
            .FirstOrDefaultAsync(s => s.Token == token);
            
        if (share == null) return new GatedShare(null, NotFound());
        if (IsExpired(share)) return new GatedShare(null, StatusCode(StatusCodes.Status410Gone));

        // Shares with a hash need the cookie set by Unlock; its value must equal the stored
        // UnlockToken exactly.
        if (share.PasswordHash != null)
        {
            var cookie = Request.Cookies["ixvoria_share_" + token];
            if (cookie != share.UnlockToken)
                return new GatedShare(null, Unauthorized(new ApiError("Password required.")));
        }

        return new GatedShare(share, null);
    }

    private static bool IsExpired(ProcessedPhotoShare share)
    {
        // A null expiry never expires; otherwise the share counts as expired only once ExpiresAt
        // is strictly earlier than the current UTC time.
        if (share.ExpiresAt == null) return false;
        return share.ExpiresAt.Value < DateTimeOffset.UtcNow;
    }
}
