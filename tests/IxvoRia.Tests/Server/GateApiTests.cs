/*
 * Runs against the shared server with the licence-fed flags off. It checks that each gated route
 * answers 403 naming its feature, that built-in sequences are still in the database, and that the
 * hub negotiates. It also checks that no method-and-route pair repeats and that every controller
 * type can be built from the server's services.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace IxvoRia.Tests.Server;

/// <summary>
/// The licence-fed feature gates of sequences, projects and collaboration on the running server,
/// and the whole controller surface: every route answers one action, every controller resolves.
/// </summary>
[Collection("server")]
public class GateApiTests(ServerFixture server)
{
    [Theory]
    [InlineData("GET", "/api/sequences", "feature-sequences")]
    [InlineData("GET", "/api/sequences/marketplace", "feature-sequences")]
    [InlineData("POST", "/api/sequences", "feature-sequences")]
    [InlineData("POST", "/api/sequences/{0}/validate", "feature-sequences")]
    [InlineData("GET", "/api/sequence-instances", "feature-sequences")]
    [InlineData("GET", "/api/sequence-roles", "feature-sequences")]
    [InlineData("GET", "/api/projects", "feature-projects")]
    [InlineData("POST", "/api/projects", "feature-projects")]
    [InlineData("GET", "/api/project-scheduler", "feature-projects")]
    [InlineData("GET", "/api/project-telescopes", "feature-projects")]
    [InlineData("GET", "/api/telescopes/{0}/procedures", "feature-projects")]
    [InlineData("GET", "/api/collaborations", "feature-collab")]
    [InlineData("POST", "/api/joined-collaborations/join", "feature-collab")]
    [InlineData("GET", "/api/collab/key/info", "feature-collab")]
    [InlineData("OPTIONS", "/api/collab/tus", "feature-collab")]
    public async Task While_the_licence_fed_flags_are_off_their_features_answer_403(string method, string path, string feature)
    {
        // Reads the flags first. A missing property counts as off, and the test stops if the flag
        // is on, so a 403 below can only come from that feature's gate.
        var flags = await (await server.Client.GetAsync("/api/feature-flags")).JsonAsync();
        Assert.False(flags.TryGetProperty(feature, out var on) && on.GetBoolean());

        // {0} becomes a fresh GUID, so routes that take an id get one that names nothing stored;
        // paths without {0} pass through unchanged.
        using var request = new HttpRequestMessage(new HttpMethod(method), string.Format(path, Guid.NewGuid()));
        if (method == "POST") request.Content = JsonContent.Create(new { name = "gated" });
        using var response = await server.Client.SendAsync(request);
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        // The 403 body names the feature, which ties each route to its own flag rather than to any
        // gate.
        Assert.Equal(feature, (await response.JsonAsync()).GetProperty("feature").GetString());
    }

    [Fact]
    public async Task The_shipped_system_sequences_are_installed_while_the_sequencer_is_gated()
    {
        // At least one sequence with a SystemKey must exist even while the sequence routes are
        // gated.
        Assert.NotEqual(0, await server.InDbAsync(db => db.Sequences.Count(s => s.SystemKey != null)));
    }

    [Fact]
    public async Task The_hub_negotiates_a_connection()
    {
        using var response = await server.Client.PostAsync("/hubs/ixvoria/negotiate?negotiateVersion=1", null);
        // A SignalR negotiate with negotiateVersion=1 returns a connectionToken; a non-empty one
        // shows the hub is mapped and answering.
        Assert.False(string.IsNullOrEmpty((await response.JsonAsync()).GetProperty("connectionToken").GetString()));
    }

    [Fact]
    public void No_two_actions_share_a_route_and_method()
    {
        // Gives each endpoint one key per HTTP method, using "*" when it has no method metadata.
        // Slashes are trimmed and the text is lowercased, so GET "api/Sequences/" becomes "GET
        // /api/sequences" and collides with any other spelling.
        var routes = server.App.Services.GetRequiredService<EndpointDataSource>().Endpoints.OfType<RouteEndpoint>()
            .SelectMany(e => (e.Metadata.GetMetadata<IHttpMethodMetadata>()?.HttpMethods ?? ["*"])
                .Select(m => $"{m} /{e.RoutePattern.RawText?.Trim('/').ToLowerInvariant()}"))
            .ToList();
        Assert.Empty(routes.GroupBy(r => r).Where(g => g.Count() > 1).Select(g => g.Key));
    }

    [Fact]
    public void Every_controller_resolves_from_the_servers_services()
    {
        var types = server.App.Services.GetRequiredService<EndpointDataSource>().Endpoints
            .Select(e => e.Metadata.GetMetadata<ControllerActionDescriptor>()?.ControllerTypeInfo.AsType())
            .OfType<Type>().Distinct().ToList();
        // A lower bound on the count keeps the check from passing when too few controllers are
        // discovered.
        Assert.InRange(types.Count, 44, int.MaxValue);
        using var scope = server.App.Services.CreateScope();
        var failures = types.Select(t =>
        {
            // Builds each controller through the scope's provider so scoped services resolve.
            // Exceptions become messages, so one run lists every failing controller.
            try { ActivatorUtilities.CreateInstance(scope.ServiceProvider, t); return null; }
            catch (Exception ex) { return $"{t.Name}: {ex.Message}"; }
        }).OfType<string>().ToList();
        Assert.Empty(failures);
    }
}
