using IxvoRia.FeatureFlags;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace IxvoRia.Api.Middleware;

/// <summary>
/// Shuts a feature's surface while its flag (IFeatureFlagService, fed by the licence) is off:
/// the request is answered 403 before anything else runs.
/// </summary>
public abstract class FeatureGateFilter(IFeatureFlagService flags, string flag) : IAsyncResourceFilter
{
    public async Task OnResourceExecutionAsync(ResourceExecutingContext context, ResourceExecutionDelegate next)
    {
        if (!await flags.EvaluateFeatureFlagAsync(flag, context.HttpContext.RequestAborted))
        {
            context.Result = new ObjectResult(FeatureDisabled(flag)) { StatusCode = StatusCodes.Status403Forbidden };
            return;
        }
        await next();
    }

    internal static object FeatureDisabled(string flag) =>
        new { error = "feature-disabled", feature = flag, message = "This feature is not enabled for this installation." };
}

/// <summary>Gate of the imaging-project controllers (KnownFeatureFlags.Projects).</summary>
public sealed class ProjectsFeatureGate(IFeatureFlagService flags) : FeatureGateFilter(flags, KnownFeatureFlags.Projects);

/// <summary>Gate of the sequencer controllers (KnownFeatureFlags.Sequences).</summary>
public sealed class SequencerFeatureGate(IFeatureFlagService flags) : FeatureGateFilter(flags, KnownFeatureFlags.Sequences);

/// <summary>
/// Gate of the collaboration routes (KnownFeatureFlags.Collaboration): the host's projects
/// (/api/collaborations), the joined ones (/api/joined-collaborations) and the public
/// collaboration routes with their tus upload (/api/collab).
/// </summary>
public class CollaborationFeatureGate(RequestDelegate next)
{
    private static readonly PathString[] GatedPrefixes = ["/api/collaborations", "/api/joined-collaborations", "/api/collab"];

    public async Task InvokeAsync(HttpContext context, IFeatureFlagService flags)
    {
        var path = context.Request.Path;
        if (GatedPrefixes.Any(p => path.StartsWithSegments(p, StringComparison.OrdinalIgnoreCase))
            && !await flags.EvaluateFeatureFlagAsync(KnownFeatureFlags.Collaboration, context.RequestAborted))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            await context.Response.WriteAsJsonAsync(FeatureGateFilter.FeatureDisabled(KnownFeatureFlags.Collaboration));
            return;
        }
        await next(context);
    }
}
