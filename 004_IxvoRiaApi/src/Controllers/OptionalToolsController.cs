/*
 * Exposes HTTP endpoints that read an optional tool's provisioning state and request its install.
 * Both endpoints hand the work to the tool registry, passing along the database context, and the
 * install endpoint also passes the task queue.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.Services;
using IxvoRia.Api.Services.Provisioning;
using Microsoft.AspNetCore.Mvc;

namespace IxvoRia.Api.Controllers;

/// Manages installs for optional tools.
[ApiController]
[Route("api/optional-tools")]
public sealed class OptionalToolsController(
    OptionalToolRegistry tools,
    IxvoRiaDbContext db,
    ITaskQueue queue) : ControllerBase
{
    /// Returns provisioning state for one optional tool.
    [HttpGet("{id}")]
    public async Task<IActionResult> Get(string id, CancellationToken ct)
    {
        var state = await tools.GetStateAsync(id, db, ct);
        return state is null ? NotFound() : Ok(state);
    }

    /// Queues an install for a missing optional tool.
    [HttpPost("{id}/install")]
    public async Task<IActionResult> Install(string id, CancellationToken ct)
    {
        // An unknown id returns 404 here, before the registry is asked to queue anything.
        if (tools.Find(id) is null) return NotFound();
        try
        {
            var taskId = await tools.QueueInstallAsync(id, db, queue, ct);
            // A null task id gives 200 with installed true; any other id gives 202 with installed
            // false.
            return taskId is null ? Ok(new { installed = true, taskId }) : Accepted(new { installed = false, taskId });
        }
        catch (InvalidOperationException ex)
        {
            // The registry's refusal to queue becomes 422, and its message goes back to the
            // client.
            return UnprocessableEntity(new { code = "OptionalToolUnavailable", message = ex.Message });
        }
    }
}
