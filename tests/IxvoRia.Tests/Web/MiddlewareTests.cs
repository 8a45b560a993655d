using System.Net;
using System.Net.Http.Json;
using IxvoRia.Api.Controllers;
using IxvoRia.Api.Data;
using IxvoRia.Api.Middleware;
using IxvoRia.Api.Models;
using IxvoRia.FeatureFlags;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Tests.Web;

public class MiddlewareTests
{
    private sealed class Flags(bool on) : IFeatureFlagService
    {
        public Task<bool> EvaluateFeatureFlagAsync(string name, CancellationToken ct = default) => Task.FromResult(on);
        public Task<IReadOnlyDictionary<string, bool>> EvaluateAllFeatureFlagsAsync(CancellationToken ct = default) =>
            Task.FromResult(Snapshot);
        public IReadOnlyDictionary<string, bool> Snapshot => new Dictionary<string, bool>();
    }

    /// <summary>
    /// The pipeline of HostBootstrap (AuthMiddleware, CollaborationFeatureGate, controllers) on a
    /// loopback port over a new SQLite database; a request that passes both and matches no
    /// controller answers 299.
    /// </summary>
    private static async Task<(WebApplication App, HttpClient Http)> StartAsync(string? password, bool flagsOn)
    {
        var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        builder.Services.AddDbContext<IxvoRiaDbContext>(o => o.UseSqlite(connection));
        builder.Services.AddSingleton<IFeatureFlagService>(new Flags(flagsOn));
        builder.Services.AddSingleton<ProjectsFeatureGate>();
        builder.Services.AddControllers().AddApplicationPart(typeof(AuthController).Assembly);
        var app = builder.Build();
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
            await db.Database.EnsureCreatedAsync();
            db.UserSettings.Add(new UserSettings { Id = 1, PasswordHash = password is null ? null : BCrypt.Net.BCrypt.HashPassword(password) });
            await db.SaveChangesAsync();
        }
        app.UseMiddleware<AuthMiddleware>();
        app.UseMiddleware<CollaborationFeatureGate>();
        app.UseRouting();
        app.MapControllers();
        app.MapFallback(ctx => { ctx.Response.StatusCode = 299; return Task.CompletedTask; });
        await app.StartAsync();
        var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return (app, new HttpClient(new HttpClientHandler { UseCookies = true }) { BaseAddress = new Uri(url) });
    }

    [Theory]
    [InlineData("/api/sessions", 401)]
    [InlineData("/api/collaborations", 401)]
    [InlineData("/api/uploads/tus", 401)]
    [InlineData("/api/auth/status", 200)]
    [InlineData("/api/stack-shares/abc/zz-none", 299)]
    [InlineData("/api/collab/key/zz-none", 299)]
    [InlineData("/zz-static/abc", 299)]
    public async Task Password_gate_guards_api_but_leaves_login_shares_and_public_collaboration_open(string path, int expected)
    {
        var (app, http) = await StartAsync("secret", flagsOn: true);
        await using var _ = app;
        Assert.Equal(expected, (int)(await http.GetAsync(path)).StatusCode);
    }

    [Fact]
    public async Task Login_cookie_opens_the_api_and_a_closed_feature_flag_still_gates_it()
    {
        var (app, http) = await StartAsync("secret", flagsOn: false);
        await using var _ = app;

        Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsJsonAsync("/api/auth/login", new { password = "wrong" })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/api/sessions-x")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await http.PostAsJsonAsync("/api/auth/login", new { password = "secret" })).StatusCode);

        Assert.Equal(299, (int)(await http.GetAsync("/api/sessions-x")).StatusCode);
        // Past the password gate, the licence-fed flags still shut collaboration and projects.
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync("/api/collaborations")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync("/api/collab/key/info")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync("/api/project-scheduler")).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await http.PostAsync("/api/auth/logout", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/api/sessions-x")).StatusCode);
    }
}
