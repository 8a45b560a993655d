// Stands in for the IxvoRia licensing server (IxvoRia:LicensingServerUrl, FeatureFlags:LicensingServerUrl).
// It answers every call the program makes to it with a refusal in the shape the caller reads,
// and never makes a licence or a feature flag valid, for any key.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Stubs.LicensingServer;

public static class LicensingServerStandIn
{
    public const string Reason = "This licensing server accepts no licence key.";

    /// <summary>Starts the stand-in on <paramref name="urls"/> (e.g. http://127.0.0.1:5029); dispose it to stop it.</summary>
    public static WebApplication Start(string urls)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(urls);
        builder.Logging.ClearProviders();
        var app = builder.Build();

        // LicenseService posts {licenseKey, installationId, hostname} and reads DTOs/LicenseServerResponse.
        var refuseLicence = (JsonElement body) => Results.Json(new
        {
            licenseKey = body.TryGetProperty("licenseKey", out var key) ? key.GetString() : null,
            isValid = false, expiresAt = "", telescopeLimit = 0, signature = "", reason = Reason, kind = (string?)null,
        });
        app.MapPost("/api/licenses/activate", refuseLicence);
        app.MapPost("/api/licenses/validate", refuseLicence);
        // FeatureFlagService posts {name} and reads {name, enabled}; evaluate-all reads {flags}.
        app.MapPost("/api/feature-flags/evaluate", (JsonElement body) =>
            Results.Json(new { name = body.GetProperty("name").GetString(), enabled = false }));
        app.MapPost("/api/feature-flags/evaluate-all", () => Results.Json(new { flags = new Dictionary<string, bool>() }));
        // SupportProxyService and TrialProxyService pass the status and the {error} body through.
        var refuse = () => Results.Json(new { error = Reason }, statusCode: StatusCodes.Status403Forbidden);
        app.Map("/api/support/tickets/{**rest}", refuse);
        app.MapPost("/api/public/trials", refuse);

        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    public static void Main(string[] args) =>
        Start($"http://127.0.0.1:{(args.Length > 0 ? args[0] : "5029")}").WaitForShutdown();
}
