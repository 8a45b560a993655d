/*
 * Serves the license endpoints. Status and activation both count the telescopes in the database,
 * pass that count to the license service and map the returned status entry to the response DTO.
 * Trial requests are relayed through the trial proxy, and its reply is passed back unchanged.
 */
using Microsoft.AspNetCore.Mvc;

using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Services;

using Microsoft.EntityFrameworkCore;
namespace IxvoRia.Api.Controllers;


[ApiController]
[Route("api/license")]
public class LicenseController : ControllerBase
{
    private readonly LicenseService _licenseService;

    private readonly IxvoRiaDbContext _db;

    private readonly TrialProxyService _trialProxy;

    public LicenseController(LicenseService licenseService, IxvoRiaDbContext db, TrialProxyService trialProxy)
    {
        _licenseService = licenseService;
        _db = db;
        _trialProxy = trialProxy;
    }

    [HttpGet("status")]
    public async Task<IActionResult> GetStatus()
    {
        int telescopeCount = await _db.Telescopes.CountAsync();
        LicenseStatusEntry status = _licenseService.GetCurrentStatus(telescopeCount);
        return Ok(MapResponse(status));
    }

    [HttpPost("activate")]
    public async Task<IActionResult> Activate([FromBody] ActivateLicenseRequest request)
    {
        // Blank or whitespace-only keys are rejected here without calling the license service; any
        // other key is trimmed before activation.
        if (string.IsNullOrWhiteSpace(request.Key))
        {
            return BadRequest(new { error = "License key is required." });
        }

        (bool succeeded, string? errorMessage) = await _licenseService.ActivateAsync(request.Key.Trim(), HttpContext.RequestAborted);
        if (!succeeded)
        {
            // If the service reports failure without a message, a generic text is returned
            // instead.
            return BadRequest(new { error = errorMessage ?? "Activation failed." });
        }

        // After a successful activation the status is computed again, using a fresh telescope
        // count.
        int telescopeCount = await _db.Telescopes.CountAsync();
        LicenseStatusEntry status = _licenseService.GetCurrentStatus(telescopeCount);
        return Ok(MapResponse(status));
    }

    [HttpPost("request-trial")]
    public async Task<IActionResult> RequestTrial([FromBody] System.Text.Json.JsonElement body, CancellationToken ct)
    {
        // The JSON body is not parsed further: its raw text is re-encoded as UTF-8 and forwarded,
        // and the proxy's status code, content type and body become this response.
        TrialProxyService.ProxyResponse proxyResponse = await _trialProxy.RequestTrialAsync(System.Text.Encoding.UTF8.GetBytes(body.GetRawText()), ct);
        return new ContentResult
        {
            StatusCode = proxyResponse.StatusCode,
            ContentType = proxyResponse.ContentType,
            Content = proxyResponse.Body
        };
    }

    private static LicenseStatusResponse MapResponse(LicenseStatusEntry s)
    {
        // A telescope limit of int.MaxValue is reported as 9999; any other limit passes through
        // unchanged.
        return new LicenseStatusResponse(s.IsActivated, s.IsValid, s.ExpiresAt, (s.TelescopeLimit == int.MaxValue) ? 9999 : s.TelescopeLimit, s.TelescopeCount, s.IsDevMode, s.Message, s.IsOfflineLocked, s.LicenseKeyMasked, s.Kind, s.IsOverTelescopeLimit);
    }
}
