/*
 * Serves a stack's processing outputs and edits how its light entries are calibrated. Most output
 * endpoints look up the stack, resolve its stored ResultPath to an absolute path through the path
 * resolver, and then handle two cases: a .zip archive whose FITS entries are listed or extracted,
 * or a single result file. Thumbnails are cached as JPEGs under the stack's folder and are only
 * built when no cached file exists. The calibration and approval endpoints change stack entries,
 * bias assignments and photo links through the shared DbContext. Approval and auto-accept changes
 * are broadcast to the "all" hub group only after they have been saved.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

public partial class StacksController : ControllerBase
{
    [HttpGet("{id:guid}/download-result")]
    public async Task<IActionResult> DownloadResult(Guid id)
    {
        var stack = await _db.Stacks.FindAsync(id);
        if (stack == null) return NotFound();

        // A missing or empty stored path resolves to an empty result, so a stack that was never
        // run gets the 404 with a message, not an exception.
        var fullPath = _pathResolver.ToAbsolute(stack.ResultPath);
        if (string.IsNullOrEmpty(fullPath) || !System.IO.File.Exists(fullPath))
            return NotFound(new { message = "Result file not found." });

        // The FileStream result takes ownership of the stream and disposes it once the response
        // has been written, so no using block is needed here.
        var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Only spaces in the stack name are replaced. For example, name "M31 Deep" with result
        // file "out.zip" gives "stack_M31_Deep_out.zip".
        var downloadName = $"stack_{stack.Name.Replace(" ", "_")}_{Path.GetFileName(fullPath)}";
        return File(stream, "application/octet-stream", downloadName);
    }

    [HttpGet("{id:guid}/download-script")]
    public async Task<IActionResult> DownloadScript(Guid id)
    {
        var stack = await _db.Stacks.FindAsync(id);
        if (stack == null) return NotFound();

        // The script is looked up at a fixed location, BasePath/stacks/{id}/stack.ssf, and not
        // through ResultPath, so it can exist even when no result file does.
        var scriptPath = Path.Combine(_pathResolver.BasePath, "stacks", id.ToString(), "stack.ssf");
        if (!System.IO.File.Exists(scriptPath))
            return NotFound(new { message = "Script not found. Run the stack first to generate the Siril script." });

        var stream = new FileStream(scriptPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var downloadName = $"stack_{stack.Name.Replace(" ", "_")}.ssf";
        return File(stream, "text/plain", downloadName);
    }

    [HttpGet("{id:guid}/result-photos")]
    public async Task<IActionResult> GetResultPhotos(Guid id)
    {
        var stack = await _db.Stacks.FindAsync(id);
        if (stack == null) return NotFound();

        // Returns every photo whose StackId is this stack, ordered by Filter and then FileName.
        // Metadata is loaded eagerly because the shared mapper reads it. A stack with no photos
        // returns 200 with an empty array.
        var photos = await _db.Photos
            .Include(p => p.Metadata)
            .Where(p => p.StackId == id)
            .OrderBy(p => p.Filter)
            .ThenBy(p => p.FileName)
            .ToListAsync();

        return Ok(photos.Select(PhotosController.MapPhotoResponse));
    }

    [HttpGet("{id:guid}/result-files")]
    public async Task<IActionResult> ListResultFiles(Guid id)
    {
        var stack = await _db.Stacks.FindAsync(id);
        if (stack == null) return NotFound();

        var fullPath = _pathResolver.ToAbsolute(stack.ResultPath);
        // Unlike the download endpoint, a missing result is not an error here; the caller gets an
        // empty list.
        if (string.IsNullOrEmpty(fullPath) || !System.IO.File.Exists(fullPath))
            return Ok(Array.Empty<object>());

        var results = new List<object>();
        // The extension test ignores case, so ".ZIP" is also treated as an archive.
        if (fullPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            using var zip = System.IO.Compression.ZipFile.OpenRead(fullPath);
            foreach (var entry in zip.Entries)
            {
                // Only entries ending in .fit or .fits are listed; other archive members are
                // skipped. Name is the entry's last path segment, so entries in subfolders are
                // listed by their bare file name.
                if (entry.Name.EndsWith(".fit", StringComparison.OrdinalIgnoreCase) ||
                    entry.Name.EndsWith(".fits", StringComparison.OrdinalIgnoreCase))
                {
                    results.Add(new { fileName = entry.Name, size = entry.Length });
                }
            }
        }
        else
        {
            // A result that is not a zip is listed as one item whatever its extension, and no FITS
            // check is applied.
            var fileInfo = new FileInfo(fullPath);
            results.Add(new { fileName = fileInfo.Name, size = fileInfo.Length });
        }

        return Ok(results);
    }

    [HttpGet("{id:guid}/result-fits/{fileName}")]
    public async Task<IActionResult> GetResultFits(Guid id, string fileName)
    {
        var stack = await _db.Stacks.FindAsync(id);
        if (stack == null) return NotFound();

        var fullPath = _pathResolver.ToAbsolute(stack.ResultPath);
        if (string.IsNullOrEmpty(fullPath) || !System.IO.File.Exists(fullPath))
            return NotFound();

        // Reducing the route value to its file name strips any directory parts. The lookup below
        // then uses only the bare name.
        fileName = Path.GetFileName(fileName);

        if (fullPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            using var zip = System.IO.Compression.ZipFile.OpenRead(fullPath);
            // GetEntry compares against the entry's full name, so with the stripped name only
            // entries at the archive root are matched.
            var entry = zip.GetEntry(fileName);
            if (entry == null) return NotFound();
            
            // The entry is copied into memory because the archive is disposed when this method
            // returns, which would close a stream read directly from the entry. The MemoryStream
            // is handed to the result, which disposes it.
            var ms = new MemoryStream();
            using (var entryStream = entry.Open()) await entryStream.CopyToAsync(ms);
            ms.Position = 0;
            // Range processing lets clients request byte ranges of the FITS data and receive
            // partial content.
            return File(ms, "application/fits", fileName, enableRangeProcessing: true);
        }

        // For a single-file result, the requested name must match the result's own file name
        // (ignoring case), so this endpoint can serve only that one file.
        if (!Path.GetFileName(fullPath).Equals(fileName, StringComparison.OrdinalIgnoreCase))
            return NotFound();

        var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return File(stream, "application/fits", fileName, enableRangeProcessing: true);
    }

    [HttpGet("{id:guid}/result-thumbnail/{fileName}")]
    public async Task<IActionResult> GetResultThumbnail(Guid id, string fileName)
    {
        var stack = await _db.Stacks.FindAsync(id);
        if (stack == null) return NotFound();

        var fullPath = _pathResolver.ToAbsolute(stack.ResultPath);
        if (string.IsNullOrEmpty(fullPath) || !System.IO.File.Exists(fullPath))
            return NotFound();

        fileName = Path.GetFileName(fileName);
        // Thumbnails are cached per stack under a .thumbnails folder beside the stack's script.
        var thumbnailDir = Path.Combine(_pathResolver.BasePath, "stacks", id.ToString(), ".thumbnails");
        // The cache key is the requested name without its extension plus a fixed suffix. For
        // example, "final.fits" maps to "final_v7.jpg".
        var thumbnailPath = Path.Combine(thumbnailDir, $"{Path.GetFileNameWithoutExtension(fileName)}_v7.jpg");

        // When the JPEG already exists it is served as it is, and the FITS source is not read
        // again.
        if (!System.IO.File.Exists(thumbnailPath))
        {
            FitsReader.FitsImage fits;
            if (fullPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                using var zip = System.IO.Compression.ZipFile.OpenRead(fullPath);
                var entry = zip.GetEntry(fileName);
                if (entry == null) return NotFound();
                using var entryStream = entry.Open();
                // Here the buffer is disposed when this block ends, which is after FitsReader.Read
                // has returned its image.
                using var ms = new MemoryStream();
                await entryStream.CopyToAsync(ms);
                ms.Position = 0;
                fits = FitsReader.Read(ms);
            }
            else
            {
                // The same name check as the FITS endpoint, so the thumbnail matches the file that
                // endpoint would serve.
                if (!Path.GetFileName(fullPath).Equals(fileName, StringComparison.OrdinalIgnoreCase)) return NotFound();
                fits = FitsReader.Read(fullPath);
            }
            // The JPEG is written to the cache path, then opened and returned by the shared code
            // below.
            ThumbnailGenerator.Generate(fits, thumbnailPath);
        }

        var stream = new FileStream(thumbnailPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return File(stream, "image/jpeg");
    }

    /// <summary>Set or unset the bias bucket used for calibrating a session within this stack.</summary>
    [HttpPut("{id:guid}/sessions/{sessionId:guid}/bias")]
    public async Task<IActionResult> SetSessionBias(Guid id, Guid sessionId, [FromBody] SetSessionBiasRequest request)
    {
        // Only an existing assignment row for this stack and session can be changed. If none
        // exists the request gets 404, and no row is created.
        var assignment = await _db.StackBiasAssignments
            .FirstOrDefaultAsync(a => a.StackId == id && a.SessionId == sessionId);

        if (assignment == null)
            return NotFound(new { message = "This session is not part of the stack." });

        // A non-null id must name an existing bucket of type Bias, or the request fails with 400
        // and nothing is saved. A null id clears the assignment.
        if (request.BiasBucketId.HasValue)
        {
            var bucket = await _db.PhotoBuckets.FindAsync(request.BiasBucketId.Value);
            if (bucket == null) return BadRequest(new { message = "Bias bucket not found" });
            if (bucket.PhotoType != PhotoType.Bias)
                return BadRequest(new { message = "Specified bucket is not of type Bias" });

            assignment.BiasBucketId = request.BiasBucketId;
        }
        else
        {
            assignment.BiasBucketId = null;
        }

        await _db.SaveChangesAsync();
        return NoContent();
    }

    /// <summary>Remove a light bucket from this stack.</summary>
    [HttpDelete("{id:guid}/light-entries/{entryId:guid}")]
    public async Task<IActionResult> RemoveLightEntry(Guid id, Guid entryId)
    {
        // The entry must belong to this stack, so an entry id from another stack gets 404.
        // LightBucket is loaded so its session id can be read before the delete.
        var entry = await _db.StackLightEntries
            .Include(e => e.LightBucket)
            .FirstOrDefaultAsync(e => e.Id == entryId && e.StackId == id);
        if (entry == null) return NotFound();

        var removedSessionId = entry.LightBucket.SessionId;
        _db.StackLightEntries.Remove(entry);
        // The removal is saved first, so the query below runs against the database without this
        // entry.
        await _db.SaveChangesAsync();

        // If no other entries reference this session, clean up its bias assignment
        var remainingForSession = await _db.StackLightEntries
            .Include(e => e.LightBucket)
            .AnyAsync(e => e.StackId == id && e.LightBucket.SessionId == removedSessionId);

        // The bias assignment is per session, so it is kept while any other entry in this stack
        // still uses a bucket from the same session.
        if (!remainingForSession)
        {
            var biasAssignment = await _db.StackBiasAssignments
                .FirstOrDefaultAsync(a => a.StackId == id && a.SessionId == removedSessionId);
            if (biasAssignment != null)
            {
                _db.StackBiasAssignments.Remove(biasAssignment);
                await _db.SaveChangesAsync();
            }
        }

        return NoContent();
    }

    /// <summary>Set the flat bucket for a specific stack entry.</summary>
    [HttpPut("{id:guid}/light-entries/{entryId:guid}")]
    public async Task<IActionResult> SetFlat(Guid id, Guid entryId, [FromBody] SetFlatRequest request)
    {
        var entry = await _db.StackLightEntries
            .FirstOrDefaultAsync(e => e.Id == entryId && e.StackId == id);
        if (entry == null) return NotFound();

        // As with bias, a given id must name an existing bucket of type Flat; null clears the
        // entry's flat.
        if (request.FlatBucketId.HasValue)
        {
            var bucket = await _db.PhotoBuckets.FindAsync(request.FlatBucketId.Value);
            if (bucket == null) return BadRequest(new { message = "Flat bucket not found" });
            if (bucket.PhotoType != PhotoType.Flat)
                return BadRequest(new { message = "Specified bucket is not of type Flat" });

            entry.FlatBucketId = request.FlatBucketId;
        }
        else
        {
            entry.FlatBucketId = null;
        }

        await _db.SaveChangesAsync();
        return NoContent();
    }

    /// <summary>Set the dark bucket for a specific stack entry.</summary>
    [HttpPut("{id:guid}/light-entries/{entryId:guid}/dark")]
    public async Task<IActionResult> SetDark(Guid id, Guid entryId, [FromBody] SetDarkRequest request)
    {
        var entry = await _db.StackLightEntries
            .FirstOrDefaultAsync(e => e.Id == entryId && e.StackId == id);
        if (entry == null) return NotFound();

        // A given id must name an existing bucket of type Dark; null clears the entry's dark.
        if (request.DarkBucketId.HasValue)
        {
            var bucket = await _db.PhotoBuckets.FindAsync(request.DarkBucketId.Value);
            if (bucket == null) return BadRequest(new { message = "Dark bucket not found" });
            if (bucket.PhotoType != PhotoType.Dark)
                return BadRequest(new { message = "Specified bucket is not of type Dark" });

            entry.DarkBucketId = request.DarkBucketId;
        }
        else
        {
            entry.DarkBucketId = null;
        }

        await _db.SaveChangesAsync();
        return NoContent();
    }

    /// <summary>Approve or unapprove a specific photo within a stack entry.</summary>
    [HttpPatch("{id:guid}/light-entries/{entryId:guid}/photos/{photoId:guid}/approval")]
    public async Task<IActionResult> SetEntryPhotoApproval(Guid id, Guid entryId, Guid photoId, [FromBody] SetStackPhotoApprovalRequest request)
    {
        var entry = await _db.StackLightEntries
            .FirstOrDefaultAsync(e => e.Id == entryId && e.StackId == id);
        if (entry == null) return NotFound();

        // The photo link is matched by entry and photo. The entry check above has already tied
        // entryId to this stack.
        var stackPhoto = await _db.StackLightEntryPhotos
            .FirstOrDefaultAsync(p => p.StackLightEntryId == entryId && p.PhotoId == photoId);
        if (stackPhoto == null) return NotFound(new { message = "Photo is not part of this stack entry" });

        stackPhoto.IsApproved = request.IsApproved;
        await _db.SaveChangesAsync();

        // The event is sent only after the save succeeds, so clients are never told about a change
        // that was not stored.
        await _hubContext.Clients.Group("all").SendAsync(
            "StackPhotoApprovalChanged",
            new StackPhotoApprovalChangedEvent(id, entryId, photoId, request.IsApproved));

        return NoContent();
    }

    /// <summary>Toggle auto-accept for new photos on a specific stack entry.</summary>
    [HttpPatch("{id:guid}/light-entries/{entryId:guid}/auto-accept")]
    public async Task<IActionResult> SetEntryAutoAccept(Guid id, Guid entryId, [FromBody] SetAutoAcceptRequest request)
    {
        var entry = await _db.StackLightEntries
            .FirstOrDefaultAsync(e => e.Id == entryId && e.StackId == id);
        if (entry == null) return NotFound();

        // Only this entry changes. The stack-wide endpoint below sets the same flag on every
        // entry.
        entry.AutoAcceptNewPhotos = request.AutoAcceptNewPhotos;
        await _db.SaveChangesAsync();

        await _hubContext.Clients.Group("all").SendAsync(
            "StackEntryAutoAcceptChanged",
            new StackEntryAutoAcceptChangedEvent(id, entryId, request.AutoAcceptNewPhotos));

        return NoContent();
    }

    /// <summary>Set auto-accept for all entries of a stack at once.</summary>
    [HttpPatch("{id:guid}/auto-accept")]
    public async Task<IActionResult> SetStackAutoAccept(Guid id, [FromBody] SetAutoAcceptRequest request)
    {
        // LightEntries are loaded eagerly so the loop can update tracked entities. A stack with no
        // entries still saves and still broadcasts the event.
        var stack = await _db.Stacks
            .Include(s => s.LightEntries)
            .FirstOrDefaultAsync(s => s.Id == id);
        if (stack == null) return NotFound();

        foreach (var entry in stack.LightEntries)
            entry.AutoAcceptNewPhotos = request.AutoAcceptNewPhotos;

        await _db.SaveChangesAsync();

        await _hubContext.Clients.Group("all").SendAsync(
            "StackAutoAcceptChanged",
            new StackAutoAcceptChangedEvent(id, request.AutoAcceptNewPhotos));

        return NoContent();
    }
}
