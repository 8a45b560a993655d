/*
 * Returns the valid channels that have a code, ordered by SortOrder, as ChannelDetail records; the
 * code filter lets the projection assert Code is non-null.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

[ApiController]
[Route("api/channels")]
public class ChannelsController(IxvoRiaDbContext db) : ControllerBase
{
    [HttpGet]
    public async Task<IActionResult> GetAll()
    {
        var channels = await db.Channels
            .Where(c => c.IsValid && c.Code != null)
            .OrderBy(c => c.SortOrder)
            .Select(c => new ChannelDetail(c.Id, c.Code!, c.Name, c.Description, c.SortOrder))
            .ToListAsync();
        return Ok(channels);
    }
}
