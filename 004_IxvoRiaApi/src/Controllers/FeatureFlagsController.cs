using IxvoRia.FeatureFlags;
using Microsoft.AspNetCore.Mvc;

namespace IxvoRia.Api.Controllers;

/// <summary>
/// Exposes the effective feature flags to client apps, as held by
/// <see cref="IFeatureFlagService"/>.
/// </summary>
[ApiController]
[Route("api/feature-flags")]
public class FeatureFlagsController : ControllerBase
{
    private readonly IFeatureFlagService _flags;

    public FeatureFlagsController(IFeatureFlagService featureFlags)
    {
        _flags = featureFlags;
    }

    /// <summary>Gets the current feature-flag snapshot.</summary>
    [HttpGet]
    public IActionResult Get()
    {
        // The snapshot is read on each request, so the response shows whatever the flag service
        // holds at call time.
        return Ok(_flags.Snapshot);
    }
}
