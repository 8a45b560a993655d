/*
 * Answers GET api/stacks/{id} for one stack: it returns 404 when no stack has that id, otherwise
 * it gathers the chain buckets with stats, the channel map and the contributors and maps them into
 * one detail response.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using IxvoRia.Devices;
using IxvoRia.FeatureFlags;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

[ApiController]
[Route("api/stacks")]
public partial class StacksController : ControllerBase
{
    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Detail(Guid id)
    {
        var stack = await db.Stacks.FirstOrDefaultAsync(s => s.Id == id);
        // The existence check comes first, so the three follow-up queries are skipped for an
        // unknown id.
        if (stack is null)
            return NotFound();

        var buckets = await BuildChainWithStatsAsync(id);
        var channelMap = await grouping.GetChannelMapAsync();
        var contributors = await memberResolution.GetStackContributorsAsync(id);
        return Ok(MapToDetail(stack, buckets, channelMap, contributors));
    }
}
