/*
 * Serves HTTP endpoints under api/stacks for light-frame stack groups, their entries and finished
 * stacks, using the EF Core context for rows and the Siril processing service for file locations
 * and background processing. Group and entry deletes remove the row first, then in a second save
 * return the affected photos to a state the next scan can regroup. Stack endpoints find every
 * result, log, thumbnail and working file by the stack id alone. Processing is marked in the
 * database before the background job starts, and the request returns without waiting for the job.
 */
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using IxvoRia.Api.Models;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

[ApiController]
[Route("api/stacks")]
public partial class StacksController(IxvoRiaDbContext db, SirilProcessingService siril) : ControllerBase
{
    // --- Stack Groups ---

    [HttpGet("groups")]
    public async Task<IActionResult> GetGroups([FromQuery] Guid? photoBucketId, [FromQuery] int page = 1, [FromQuery] int pageSize = 50)
    {
        // The count and the page query use the same filter, so X-Total-Count is the full match
        // count and not the page size; for example, 120 matches with pageSize 50 means the client
        // needs 3 pages.
        var total = await db.StackLightGroup
            .CountAsync(g => photoBucketId == null || g.PhotoBucketId == photoBucketId);

        // Page numbering starts at 1, so page 1 skips nothing and page 3 with pageSize 50 skips
        // 100 rows. PhotoCount counts entry-photo links, so a photo linked to two entries is
        // counted twice.
        var groups = await db.StackLightGroup
            .Where(g => photoBucketId == null || g.PhotoBucketId == photoBucketId)
            .OrderByDescending(g => g.CreatedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(g => new
            {
                g.Id, g.PhotoBucketId, g.SessionDate, g.CreatedAt,
                PhotoCount = g.StackLightEntries.SelectMany(e => e.Photos).Count(),
                StackCount = g.StackLightEntries.Count
            })
            .ToListAsync();

        Response.Headers["X-Total-Count"] = total.ToString();
        return Ok(groups);
    }

    [HttpPatch("groups/{id:guid}")]
    public async Task<IActionResult> UpdateGroup(Guid id, [FromBody] UpdateStackLightGroupRequest req)
    {
        var group = await db.StackLightGroup.FirstOrDefaultAsync(g => g.Id == id);
        if (group == null) return NotFound();
        // A null field in the request keeps the stored value. A supplied SessionDate is stored in
        // UTC.
        group.SessionDate = req.SessionDate?.ToUniversalTime() ?? group.SessionDate;
        group.PhotoBucketId = req.PhotoBucketId ?? group.PhotoBucketId;
        // This check runs after the merge and before the save, so a group that would end with no
        // session date is rejected and nothing is written.
        if (group.SessionDate == null)
            return BadRequest();

        await db.SaveChangesAsync();
        return Ok();
    }

    [HttpDelete("groups/{id:guid}")]
    public async Task<IActionResult> DeleteGroup(Guid id)
    {
        // Entries and their photo links are loaded so the affected photo ids can be read before
        // the group is removed.
        var group = await db.StackLightGroup
            .Include(g => g.StackLightEntries)
                .ThenInclude(e => e.Photos)
            .FirstOrDefaultAsync(g => g.Id == id);

        if (group == null) return NotFound();

        // Distinct is needed because one photo can sit in several entries of the same group.
        var photoIds = group.StackLightEntries.SelectMany(e => e.Photos).Select(p => p.PhotoId).Distinct().ToList();

        db.StackLightGroup.Remove(group);
        await db.SaveChangesAsync();

        // Reset photos from this group back to Downloaded so they can be regrouped by the next scan
        if (photoIds.Count > 0)
        {
            var photos = await db.Photos.Where(p => photoIds.Contains(p.Id)).ToListAsync();
            foreach (var photo in photos)
            {
                // Only photos still in Grouped go back to Downloaded, and other statuses are kept.
                // ProcessedAt is cleared for every light frame, whatever its status.
                if (photo.Status is PhotoStatus.Grouped)
                    photo.Status = PhotoStatus.Downloaded;
                if(photo.FrameType is FrameType.Light)
                    photo.ProcessedAt = null;
            }
            // This second save runs after the group deletion has already been committed, so if it
            // fails the group is gone and its photos keep their old status.
            await db.SaveChangesAsync();
        }

        return NoContent();
    }

    [HttpDelete("groups/{id:guid}/entries/{entryId:guid}")]
    public async Task<IActionResult> DeleteEntry(Guid id, Guid entryId)
    {
        // Matching on both ids means an entry id from a different group returns 404.
        var entry = await db.StackLightEntries
            .Include(e => e.Photos)
            .ThenInclude(e => e.Photo)
            .FirstOrDefaultAsync(e => e.Id == entryId && e.StackLightGroupId == id);

        if (entry == null) return NotFound();

        // The photo ids are copied before the removal so the reset below can still find the
        // photos.
        var photoIds = entry.Photos.Select(p => p.PhotoId).ToList();

        db.StackLightEntries.Remove(entry);
        await db.SaveChangesAsync();

        // Reset photos back to Downloaded and clear ProcessedAt so they can be regrouped/reprocessed
        if (photoIds.Count > 0)
        {
            var photos = await db.Photos.Where(p => photoIds.Contains(p.Id)).ToListAsync();
            foreach (var photo in photos)
            {
                if (photo.Status is PhotoStatus.Grouped)
                    photo.Status = PhotoStatus.Downloaded;
                if(photo.FrameType is FrameType.Light)
                    photo.ProcessedAt = null;
            }
            await db.SaveChangesAsync();
        }

        return NoContent();
    }

    [HttpPatch("groups/{id:guid}/entries/{entryId:guid}")]
    public async Task<IActionResult> UpdateEntry(Guid id, Guid entryId, [FromBody] UpdateStackLightEntryGroupRequest req)
    {
        var entry = await db.StackLightEntries.FirstOrDefaultAsync(e => e.Id == entryId && e.StackLightGroupId == id);
        if (entry == null) return NotFound();
        // ObjectName is always overwritten, so sending null clears it. FilterId keeps its current
        // value when null is sent.
        entry.ObjectName = req.ObjectName;
        entry.FilterId = req.FilterId ?? entry.FilterId;
        await db.SaveChangesAsync();
        return Ok();
    }

    // --- Stacks ---

    /// <summary>Get all photos that belong to a stack entry</summary>
    [HttpGet("groups/{id:guid}/entries/{entryId:guid}/photos")]
    public async Task<IActionResult> GetEntryPhotos(Guid id, Guid entryId)
    {
        // The entry is checked first so a wrong group or entry id returns 404 instead of an empty
        // list.
        var entry = await db.StackLightEntries
            .FirstOrDefaultAsync(e => e.Id == entryId && e.StackLightGroupId == id);
        if (entry == null) return NotFound();

        // Each link row is joined to its photo and ordered by capture time, with the file name
        // breaking ties. The response carries two approval flags: one for this entry's link and
        // one for the photo itself.
        var photos = await db.StackLightEntryPhotos
            .Where(slep => slep.StackLightEntryId == entryId)
            .Join(db.Photos, slep => slep.PhotoId, p => p.Id,
                (slep, p) => new { slep, p })
            .OrderBy(x => x.p.CapturedAt).ThenBy(x => x.p.FileName)
            .Select(x => new StackEntryPhotoResponse(
                x.p.Id, x.p.PhotoBucketId!.Value, x.p.FileName, x.p.LocalPath,
                x.p.FileSizeBytes, x.p.DownloadStatus, x.p.CapturedAt, x.p.ThumbnailStatus,
                x.slep.IsApproved, x.p.IsApproved, x.p.StarCount, x.p.Fwhm, x.p.Eccentricity))
            .ToListAsync();

        return Ok(photos);
    }

    [HttpPatch("{id:guid}")]
    public async Task<IActionResult> UpdateStack(Guid id, [FromBody] UpdateStackRequest req)
    {
        var stack = await db.Stacks.FirstOrDefaultAsync(s => s.Id == id);
        if (stack == null) return NotFound();

        // Unlike UpdateEntry, a null field leaves the stored value unchanged, so neither field can
        // be cleared through this endpoint.
        if (req.ObjectName is not null) stack.ObjectName = req.ObjectName;
        if (req.FilterId is not null) stack.FilterId = req.FilterId;

        await db.SaveChangesAsync();
        return NoContent();
    }

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> DeleteStack(Guid id)
    {
        // This looks up the stack, and the same id is used to build every result and working path
        // below.
        var stack = await db.Stacks
            .Include(s => s.Photos)
            .FirstOrDefaultAsync(s => s.Id == id);

        if (stack == null) return NotFound();

        var photoIds = stack.Photos.Select(p => p.PhotoId).ToArray();

        db.Stacks.Remove(stack);
        // The row is committed before the file cleanup. An IO exception below leaves the stack
        // deleted with some files still on disk.
        await db.SaveChangesAsync();

        // Delete result files
        var resultPath = SirilProcessingService.ResultFilePath(siril.BasePath, id);
        // Each file or folder is deleted only if it exists, so a stack that was never processed
        // still deletes cleanly.
        if (System.IO.File.Exists(resultPath)) System.IO.File.Delete(resultPath);
        var allWithoutBackgroundExtraction = SirilProcessingService.AllFilePathWithoutBackgroundExtraction(siril.BasePath, id);
        if (System.IO.File.Exists(allWithoutBackgroundExtraction)) System.IO.File.Delete(allWithoutBackgroundExtraction);
        var allWithoutBackgroundSubtraction = SirilProcessingService.AllFilePathWithBackgroundExtraction(siril.BasePath, id);
        if (System.IO.File.Exists(allWithoutBackgroundSubtraction)) System.IO.File.Delete(allWithoutBackgroundSubtraction);
        var working = SirilProcessingService.WorkingDir(siril.BasePath, id);
        // The working folder is removed recursively, including everything Siril wrote into it.
        if (System.IO.Directory.Exists(working)) System.IO.Directory.Delete(working, recursive: true);
        var thumb = SirilProcessingService.ThumbnailFilePath(siril.BasePath, id);
        if (System.IO.File.Exists(thumb)) System.IO.File.Delete(thumb);

        return NoContent();
    }

    [HttpPost("{id:guid}/process")]
    public async Task<IActionResult> ProcessStack(Guid id)
    {
        var stack = await db.Stacks.FirstOrDefaultAsync(s => s.Id == id);
        if (stack == null) return NotFound();

        // Immediately transition to Processing so the UI updates straight away,
        // then save — preventing the next page load from seeing LightsReady.
        stack.ProcessingStatus = ProcessingStatus.Processing;
        await db.SaveChangesAsync();

        // The job is started and not awaited, so the 202 returns at once. Errors from ProcessAsync
        // are not seen by this request.
        _ = Task.Run(() => siril.ProcessAsync(id));

        var resultPath = Path.Combine(siril.BasePath, $"{id}_result.fits");
        // remove result path if it exists, and all-frames-composite from the stackId
        var stackedImagePath = Path.Combine(siril.BasePath, $"{id}_all_composite_stack.fits");
        // Removing the old result and composite means that, until new ones are written, the
        // download endpoint reports no file instead of serving output from an earlier run.
        if (System.IO.File.Exists(resultPath)) System.IO.File.Delete(resultPath);
        if (System.IO.File.Exists(stackedImagePath)) System.IO.File.Delete(stackedImagePath);

        return Accepted();
    }

    [HttpGet("{id:guid}/download")]
    public async Task<IActionResult> DownloadStackFits(Guid id)
    {
        var stack = await db.Stacks.FirstOrDefaultAsync(s => s.Id == id);
        if (stack == null) return NotFound();

        var filePath = SirilProcessingService.ResultFilePath(siril.BasePath, id);
        // A missing result file gets its own 404 message, which tells it apart from a missing
        // stack.
        if (!System.IO.File.Exists(filePath))
            return NotFound("No stacked FITS file found for this stack");

        // The download is named after the object when one is set. For example, ObjectName "M31"
        // gives "M31_result.fits", and an empty name falls back to the stack id.
        var filename = string.IsNullOrEmpty(stack.ObjectName)
            ? $"{id}_result.fits"
            : $"{stack.ObjectName}_result.fits";

        return PhysicalFile(filePath, "application/fits", filename);
    }

    [HttpGet("{id:guid}/log")]
    public async Task<IActionResult> GetStackProcessingLog(Guid id)
    {
        // Only the log column is selected, so the rest of the stack row is not loaded.
        var stack = await db.Stacks
            .Where(s => s.Id == id)
            .Select(s => new { s.ProcessingLog })
            .FirstOrDefaultAsync();
        if (stack == null) return NotFound();

        // A log stored on the row is returned first. The log file on disk is read only when the
        // stored log is null or empty.
        if (!string.IsNullOrEmpty(stack.ProcessingLog))
            return Content(stack.ProcessingLog, "text/plain");

        var logPath = IxvoRia.Api.Services.SirilProcessingService.ProcessingLogFilePath(siril.BasePath, id);
        // A missing log file returns 200 with empty text rather than 404, so a stack with no log
        // yet is not treated as an error.
        if (!System.IO.File.Exists(logPath))
            return Content(string.Empty, "text/plain");

        return PhysicalFile(logPath, "text/plain");
    }
}
