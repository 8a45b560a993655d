using IxvoRia.Api.Services.RcAstro;
using Microsoft.AspNetCore.Mvc;

namespace IxvoRia.Api.Controllers;

public sealed record RcAstroActivateRequest(string? Code);

/// <summary>Status + on-demand activation of the RC-Astro extension (client-facing).</summary>
[ApiController]
[Route("api/rc-astro")]
public sealed class RcAstroController : ControllerBase
{
    private readonly IRcAstroCli _rcAstro;

    public RcAstroController(IRcAstroCli rcAstro)
    {
        _rcAstro = rcAstro;
    }

    /// <summary>
    /// RC-Astro status. <c>?live=true</c> asks the helper for a live answer
    /// instead of the local read.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Get([FromQuery] bool live, CancellationToken ct)
    {
        // live is false when the query parameter is absent, so the local read is used by default.
        var status = await _rcAstro.GetStatusAsync(live, ct);
        return Ok(status);
    }

    /// <summary>Activates the extension with the given code.</summary>
    [HttpPost("activate")]
    public Task<IActionResult> Activate([FromBody] RcAstroActivateRequest request, CancellationToken ct) =>
        LicenseAction(() => _rcAstro.ActivateAsync(request.Code ?? "", ct));

    /// <summary>Activates one specific RC card by product key.</summary>
    [HttpPost("products/{product}/activate")]
    public Task<IActionResult> ActivateProduct(string product, CancellationToken ct) =>
        LicenseAction(() => _rcAstro.ActivateProductAsync(product, ct));

    /// <summary>
    /// A card's <c>/api/schema</c>, fetched on demand through the helper.
    /// </summary>
    [HttpGet("products/{product}/schema")]
    public async Task<IActionResult> Schema(string product, CancellationToken ct)
    {
        // The exception mapping differs from LicenseAction. Here an ArgumentException means an
        // unknown product key (404), and an InvalidOperationException means the helper could not
        // supply the schema (409).
        try
        {
            var schema = await _rcAstro.GetSchemaAsync(product, ct);
            // Only these fields are projected onto a fixed anonymous shape, so the response keys
            // stay stable whatever the schema type holds.
            return Ok(new
            {
                product = schema.Key,
                name = schema.Name,
                schemaVersion = schema.SchemaVersion,
                licensed = schema.Licensed,
                licenseMessage = schema.LicenseMessage,
                document = schema.Document,
            });
        }
        catch (ArgumentException ex)
        {
            return NotFound(new { error = "RcAstroUnknownProduct", message = ex.Message });
        }
        catch (InvalidOperationException ex)
        {
            return Conflict(new { error = "RcAstroUnavailable", message = ex.Message });
        }
    }

    /// <summary>
    /// Validation/activation failures share one error envelope: malformed
    /// input (`ArgumentException`) → 400, RC-side failures (`InvalidOperationException`) → 409.
    /// </summary>
    private async Task<IActionResult> LicenseAction(Func<Task<RcAstroStatus>> action)
    {
        try
        {
            var status = await action();
            return Ok(status);
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { error = "RcAstroInvalidRequest", message = ex.Message });
        }
        catch (InvalidOperationException ex)
        {
            return Conflict(new { error = "RcAstroActivationFailed", message = ex.Message });
        }
    }
}
