/*
 * Manages the single public share link a stack can have, with read, create, update and delete all
 * keyed by the stack id in the route. Creation requires the stack to exist and to have at least
 * one photo marked Downloaded, and is refused if a share row already exists. The link token and
 * unlock token are random GUIDs written as 32 hex digits, and any password is kept only as a
 * BCrypt hash. Each success response except delete is built by MapResponse from the share row and
 * the current request's scheme and host.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

[ApiController]
[Route("api/stacks/{stackId:guid}/share")]
public class StackSharesController : ControllerBase
{
    private readonly IxvoRiaDbContext _db;
    private readonly ILogger<StackSharesController> _logger;

    public StackSharesController(IxvoRiaDbContext db, ILogger<StackSharesController> logger)
    {
        _db = db;
        _logger = logger;
    }

    [HttpGet]
    public async Task<IActionResult> GetShare(Guid stackId)
    {
        // CreateShare refuses a second share per stack, so the first match is the stack's only
        // share.
        var share = await _db.StackShares.FirstOrDefaultAsync(s => s.StackId == stackId);

        if (share is null)
            return NotFound();

        return Ok(MapResponse(share));
    }

    [HttpPost]
    public async Task<IActionResult> CreateShare(Guid stackId, [FromBody] CreateStackShareRequest request)
    {
        var stack = await _db.Stacks.FindAsync(stackId);

        if (stack is null)
            return NotFound();

        // Stack must have at least 1 downloaded photo
        var hasApprovedDownloaded = await _db.Photos.AnyAsync(p =>
            p.StackId == stackId &&
            p.DownloadStatus == DownloadStatus.Downloaded);

        if (!hasApprovedDownloaded)
            return BadRequest(new { error = "This stack has no result files yet." });

        // Only one share per stack
        var existingShare = await _db.StackShares.AnyAsync(s => s.StackId == stackId);

        // The existence check runs after the photo check, so a stack with no downloaded photos
        // gets 400 even when a share exists.
        if (existingShare)
            return Conflict(new { error = "A share already exists for this stack." });

        // DurationDays 7 sets ExpiresAt seven days from now, and null leaves the link without
        // expiry; a null or empty password leaves PasswordHash null, so the share is unprotected.
        var share = new StackShare
        {
            StackId = stackId,
            Token = Guid.NewGuid().ToString("N"),
            UnlockToken = Guid.NewGuid().ToString("N"),
            CreatedAt = DateTimeOffset.UtcNow,
            ExpiresAt = request.DurationDays.HasValue
                ? DateTimeOffset.UtcNow.AddDays(request.DurationDays.Value)
                : null,
            PasswordHash = string.IsNullOrEmpty(request.Password)
                ? null
                : BCrypt.Net.BCrypt.HashPassword(request.Password)
        };

        _db.StackShares.Add(share);
        await _db.SaveChangesAsync();

        _logger.LogInformation("Created stack share {ShareId} for stack {StackId}", share.Id, stackId);

        // Answers 201 with a Location header that points at GetShare for the same stack id.
        return CreatedAtAction(
            nameof(GetShare),
            new { stackId },
            MapResponse(share));
    }

    [HttpPut]
    public async Task<IActionResult> UpdateShare(Guid stackId, [FromBody] UpdateStackShareRequest request)
    {
        var share = await _db.StackShares.FirstOrDefaultAsync(s => s.StackId == stackId);

        if (share is null)
            return NotFound();

        // UpdateDuration separates "keep the expiry" from "remove it": with the flag set and
        // DurationDays null, ExpiresAt becomes null, while with the flag unset any DurationDays
        // value is ignored.
        if (request.UpdateDuration)
            share.ExpiresAt = request.DurationDays.HasValue
                ? DateTimeOffset.UtcNow.AddDays(request.DurationDays.Value)
                : null;

        // ClearPassword takes precedence over a supplied Password, and either path issues a new
        // UnlockToken; with neither, the hash and unlock token are left unchanged.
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

        _logger.LogInformation("Updated stack share {ShareId}", share.Id);

        return Ok(MapResponse(share));
    }

    [HttpDelete]
    public async Task<IActionResult> RevokeShare(Guid stackId)
    {
        var share = await _db.StackShares.FirstOrDefaultAsync(s => s.StackId == stackId);

        if (share is null)
            return NotFound();

        // Deletes the row, after which CreateShare can make a new share with fresh tokens.
        _db.StackShares.Remove(share);
        await _db.SaveChangesAsync();

        _logger.LogInformation("Revoked stack share {ShareId}", share.Id);

        return NoContent();
    }

    /// <summary>
    /// HasPassword is derived from whether a hash is stored; the hash and UnlockToken are never put
    /// in the response.
    /// </summary>
    private PhotoShareResponse MapResponse(StackShare share)
    {
        var baseUrl = $"{Request.Scheme}://{Request.Host}";

        return new PhotoShareResponse(
            share.Id,
            share.Token,
            $"{baseUrl}/share/{share.Token}",
            share.PasswordHash is not null,
            share.CreatedAt,
            share.ExpiresAt);
    }
}
