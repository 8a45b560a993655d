/*
 * Manages the single public share of a photo, keyed by the photo id in the route: read, create,
 * update and revoke. Create refuses a second share with 409, generates random link and unlock
 * tokens and stores a BCrypt hash of any password. After saving, it tries to render a JPEG preview
 * from the photo's FITS file into a .share-previews folder under the storage base path, and only
 * logs a warning if that throws. Every response goes through MapResponse, which builds the public
 * /share/{token} URL and reports whether a password is set, without exposing the hash or the
 * unlock token.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

[ApiController]
[Route("api/photos/{photoId:guid}/share")]
public class SharesController : ControllerBase
{
    private readonly IxvoRiaDbContext _db;
    private readonly IStoragePathResolver _pathResolver;
    private readonly ILogger<SharesController> _logger;

    public SharesController(IxvoRiaDbContext db, IStoragePathResolver pathResolver, ILogger<SharesController> logger)
    {
        _db = db;
        _pathResolver = pathResolver;
        _logger = logger;
    }

    [HttpGet]
    public async Task<IActionResult> GetShare(Guid photoId)
    {
        // Looking up by PhotoId depends on each photo having at most one share, which
        // CreateShare's existence check keeps.
        var share = await _db.PhotoShares.FirstOrDefaultAsync(s => s.PhotoId == photoId);
        if (share is null) return NotFound();
        return Ok(MapResponse(share));
    }

    [HttpPost]
    public async Task<IActionResult> CreateShare(Guid photoId, [FromBody] CreateShareRequest request)
    {
        var photo = await _db.Photos.FindAsync(photoId);
        if (photo is null) return NotFound();

        var existing = await _db.PhotoShares.AnyAsync(s => s.PhotoId == photoId);
        if (existing) return Conflict(new { error = "A share already exists for this photo." });

        // Guid "N" format gives 32 hex digits with no hyphens. A null DurationDays means the share
        // never expires, and DurationDays 7 expires it seven days from now. An empty password
        // leaves the share open.
        var share = new PhotoShare
        {
            PhotoId = photoId,
            Token = Guid.NewGuid().ToString("N"),
            UnlockToken = Guid.NewGuid().ToString("N"),
            ExpiresAt = request.DurationDays is not null
                ? DateTimeOffset.UtcNow.AddDays(request.DurationDays.Value)
                : null,
            PasswordHash = string.IsNullOrEmpty(request.Password)
                ? null
                : BCrypt.Net.BCrypt.HashPassword(request.Password),
            CreatedAt = DateTimeOffset.UtcNow,
        };

        _db.PhotoShares.Add(share);
        await _db.SaveChangesAsync();

        // Pre-generate the share preview from the original FITS
        var fitsPath = _pathResolver.ToAbsolute(photo.LocalPath);
        // A photo with no resolvable path or no file on disk gets no preview, and no error is
        // raised for it.
        if (!string.IsNullOrEmpty(fitsPath) && System.IO.File.Exists(fitsPath))
        {
            try
            {
                var previewDir = Path.Combine(_pathResolver.BasePath, ".share-previews");
                var previewPath = Path.Combine(previewDir, $"{share.Token}_v{7}.jpg");
                var fits = FitsReader.Read(fitsPath);
                ThumbnailGenerator.GeneratePreview(fits, previewPath);
            }
            catch (Exception ex)
            {
                // A failed preview does not undo the share; the share is already saved, and the
                // request still returns 201.
                _logger.LogWarning(ex, "Failed to pre-generate preview for share {ShareId}", share.Id);
            }
        }

        _logger.LogInformation("Created share {ShareId} for photo {PhotoId}", share.Id, photoId);

        return CreatedAtAction(nameof(GetShare), new { photoId }, MapResponse(share));
    }

    [HttpPut]
    public async Task<IActionResult> UpdateShare(Guid photoId, [FromBody] UpdateShareRequest request)
    {
        var share = await _db.PhotoShares.FirstOrDefaultAsync(s => s.PhotoId == photoId);
        if (share is null) return NotFound();

        // The UpdateDuration flag lets a null DurationDays mean "never expires" rather than "leave
        // unchanged". Sending true with null clears the expiry.
        if (request.UpdateDuration)
        {
            share.ExpiresAt = request.DurationDays is not null
                ? DateTimeOffset.UtcNow.AddDays(request.DurationDays.Value)
                : null;
        }

        // ClearPassword wins when a Password is sent as well. Both branches replace UnlockToken
        // with a fresh value, so an unlock value issued earlier no longer matches the stored one.
        if (request.ClearPassword)
        {
            share.PasswordHash = null;
            share.UnlockToken = Guid.NewGuid().ToString("N");
        }
        else if (!string.IsNullOrEmpty(request.Password))
        {
            share.PasswordHash = BCrypt.Net.BCrypt.HashPassword(request.Password);
            share.UnlockToken = Guid.NewGuid().ToString("N");
        }

        await _db.SaveChangesAsync();
        _logger.LogInformation("Updated share {ShareId}", share.Id);

        return Ok(MapResponse(share));
    }

    [HttpDelete]
    public async Task<IActionResult> RevokeShare(Guid photoId)
    {
        var share = await _db.PhotoShares.FirstOrDefaultAsync(s => s.PhotoId == photoId);
        if (share is null) return NotFound();

        _db.PhotoShares.Remove(share);
        await _db.SaveChangesAsync();

        _logger.LogInformation("Revoked share {ShareId}", share.Id);
        return NoContent();
    }

    private PhotoShareResponse MapResponse(PhotoShare share)
    {
        // The link is built from the scheme and host of the incoming request, so it reflects
        // however the client reached the API.
        var baseUrl = $"{Request.Scheme}://{Request.Host}";
        return new PhotoShareResponse(
            share.Id,
            share.Token,
            baseUrl + "/share/" + share.Token,
            share.PasswordHash is not null,
            share.CreatedAt,
            share.ExpiresAt);
    }
}
