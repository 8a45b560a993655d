/*
 * Builds a dependency-injection container that holds the Projects services over an in-memory
 * SQLite database, so tests can call those services without a web host. The constructor opens one
 * SQLite connection and registers a fixed clock, a hub context that drops every message and the
 * telescope driver registry. It then calls AddProjects and, last, the optional replace callback,
 * so a test's own registrations come after the defaults. The schema is created once in the
 * constructor. InScopeAsync and SeedAsync each open a fresh scope over the same connection, so
 * rows seeded in one scope are seen by later ones. The two launcher classes at the end are for
 * tests to pass in through replace.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.Drivers;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services.Projects;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Tests.Projects;

/// <summary>The services AddProjects registers, on an in-memory SQLite database and a fixed clock.</summary>
internal sealed class ProjectsTestHost : IDisposable
{
    /// <summary>
    /// An in-memory SQLite database lasts only while a connection to it stays open. Keeping this
    /// one connection as a field, and handing it to every DbContext, keeps the database alive for
    /// the whole host.
    /// </summary>
    private readonly SqliteConnection _connection = new("Data Source=:memory:");

    public ProjectsTestHost(DateTimeOffset now, Action<IServiceCollection>? replace = null)
    {
        // The connection is opened before any context is built, so every scope's DbContext reuses
        // this open connection and sees the same database.
        _connection.Open();
        var services = new ServiceCollection();
        services.AddLogging();
        // Any service that asks for TimeProvider gets the instant passed to the constructor, so
        // time-dependent results are repeatable.
        services.AddSingleton<TimeProvider>(new FixedClock(now));
        services.AddDbContext<IxvoRiaDbContext>(o => o.UseSqlite(_connection));
        // Hub messages go to NullHubContext, which completes each send at once without delivering
        // anything.
        services.AddSingleton<IHubContext<IxvoRiaHub>>(new NullHubContext());
        services.AddSingleton<ITelescopeDriverRegistry, TelescopeDriverRegistry>();
        services.AddProjects();
        // Because this runs after AddProjects, a test's replacement, such as
        // RefusingProcedureLauncher, is the last registration of that service and wins when a
        // single instance is resolved.
        replace?.Invoke(services);
        Services = services.BuildServiceProvider();
        // EnsureCreated builds the schema on the shared connection. The scope is disposed straight
        // afterwards, but the connection, and with it the schema, stays.
        using var scope = Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>().Database.EnsureCreated();
    }

    public ServiceProvider Services { get; }

    /// <summary>
    /// Each call gets its own scope, so scoped services such as the DbContext are new for that work
    /// and are disposed once it has been awaited.
    /// </summary>
    public async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> work)
    {
        using var scope = Services.CreateScope();
        return await work(scope.ServiceProvider);
    }

    /// <summary>
    /// The seed delegate adds entities to a scoped context and they are saved in one
    /// SaveChangesAsync call. The count of written rows is dropped because the method returns a
    /// plain Task.
    /// </summary>
    public Task SeedAsync(Action<IxvoRiaDbContext> seed) => InScopeAsync(async sp =>
    {
        var db = sp.GetRequiredService<IxvoRiaDbContext>();
        seed(db);
        return await db.SaveChangesAsync();
    });

    /// <summary>A telescope whose controller is online with a confirmed identity, authorized for Projects.</summary>
    public static Telescope OnlineTelescope(DateTimeOffset now)
    {
        // ProjectReadyAt is one minute before the given now, so it is already in the past by the
        // fixed clock.
        var telescope = new Telescope { Name = "Redcat", Alias = "redcat", ProjectReadyAt = now.AddMinutes(-1) };
        // The controller has been online for ten minutes and last saw a frame five minutes ago.
        // LastTelescopeId points back at this telescope.
        telescope.TelescopeController = new TelescopeController
        {
            Name = "air", Alias = "air", IsOnline = true, OnlineSince = now.AddMinutes(-10),
            LastTelescopeId = telescope.Id, LastTelescopeFrameObservedAt = now.AddMinutes(-5),
        };
        return telescope;
    }

    public void Dispose()
    {
        // The provider is disposed before the connection, so the contexts it created are gone
        // before the database closes.
        Services.Dispose();
        _connection.Dispose();
    }

    private sealed class FixedClock(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
    }

    private sealed class NullHubContext : IHubContext<IxvoRiaHub>
    {
        public IHubClients Clients { get; } = new NullClients();
        /// <summary>
        /// Groups throws NotSupportedException, so any code under test that manages groups fails
        /// here instead of doing nothing.
        /// </summary>
        public IGroupManager Groups => throw new NotSupportedException();
    }

    /// <summary>
    /// One object serves as both the client set and the proxy. Each selector returns itself and
    /// SendCoreAsync returns a completed task, so any chain such as Clients.Group(x).SendAsync ends
    /// in a no-op.
    /// </summary>
    private sealed class NullClients : IHubClients, IClientProxy
    {
        public IClientProxy All => this;
        public IClientProxy AllExcept(IReadOnlyList<string> excludedConnectionIds) => this;
        public IClientProxy Client(string connectionId) => this;
        public IClientProxy Clients(IReadOnlyList<string> connectionIds) => this;
        public IClientProxy Group(string groupName) => this;
        public IClientProxy GroupExcept(string groupName, IReadOnlyList<string> excludedConnectionIds) => this;
        public IClientProxy Groups(IReadOnlyList<string> groupNames) => this;
        public IClientProxy User(string userId) => this;
        public IClientProxy Users(IReadOnlyList<string> userIds) => this;
        public Task SendCoreAsync(string method, object?[] args, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}

/// <summary>A procedure launcher that refuses every launch, as a rig that cannot run the procedure would.</summary>
internal sealed class RefusingProcedureLauncher : IxvoRia.Api.Services.Procedures.ITelescopeProcedureLauncher
{
    /// <summary>
    /// Returns an unsuccessful result with the code LaunchRefused and no instance, so tests can
    /// drive the path where a launch is refused.
    /// </summary>
    public Task<IxvoRia.Api.Services.Procedures.TelescopeProcedureLaunchResult> LaunchAsync(Guid telescopeId,
        IxvoRia.Api.Models.Procedures.TelescopeProcedureEvent @event, Guid? instanceId = null, CancellationToken ct = default)
        => Task.FromResult(new IxvoRia.Api.Services.Procedures.TelescopeProcedureLaunchResult(false, null, "LaunchRefused", "The rig refused the procedure.", null));
}

/// <summary>
/// Throws on any launch, so a test that uses it fails if the code under test tries to start an
/// acquisition.
/// </summary>
internal sealed class NoAcquisitionLauncher : IProjectAcquisitionLauncher
{
    public Task<ProjectAcquisitionLaunchResult> LaunchAsync(ProjectAllocationReservation reservation, CancellationToken ct = default)
        => throw new InvalidOperationException("No acquisition is launched in these tests.");
}
