/*
 * Exposes update status and update application over HTTP, passing each request to the injected
 * UpdateService and turning its result into a response.
 */
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Services;
using Microsoft.AspNetCore.Mvc;

namespace IxvoRia.Api.Controllers;

[ApiController]
[Route("api/updates")]
public class UpdateController : ControllerBase
{
    private readonly UpdateService _updateService;

    public UpdateController(UpdateService updateService)
    {
        _updateService = updateService;
    }

    [HttpGet("status")]
    public IActionResult GetStatus()
    {
        return Ok(_updateService.GetStatus());
    }

    [HttpPost("apply")]
    public IActionResult Apply()
    {
        ApplyUpdateResponse result = _updateService.StartApply();

        // Success yields 202 Accepted, otherwise 400 Bad Request; both carry the same result body.
        if (result.Success)
            return Accepted(result);

        return BadRequest(result);
    }
}
