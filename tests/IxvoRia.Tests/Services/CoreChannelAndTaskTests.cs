/*
 * Tests the channel catalogue and the task runner against a throwaway SQLite file that each test
 * builds with CoreTestHost and disposes at the end. CoreTestHost registers logging, the database
 * context and a hub context whose sends complete at once. It then lets a test add its own services
 * and creates the schema. WithDbAsync runs each piece of work in a new scope, so every call gets a
 * fresh context that sees what earlier calls committed. The runner tests use one handler that
 * blocks on a Gate until released and one that finishes at once, and they poll the stored WorkTask
 * rows until they reach the expected status.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace IxvoRia.Tests.Services;

/// <summary>A fresh file-backed SQLite database (each context opens its own connection) and a hub that drops messages.</summary>
internal sealed class CoreTestHost : IAsyncDisposable
{
    /// <summary>
    /// A unique name per host keeps tests running in parallel from sharing a database file;
    /// DisposeAsync deletes it.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"ixv-core-{Guid.NewGuid():N}.db");
    public ServiceProvider Services { get; }

    /// <summary>
    /// configure runs after the base registrations and before the provider is built. A test can
    /// therefore add handlers or register a later service of the same type, which wins when one
    /// instance is resolved.
    /// </summary>
    public CoreTestHost(Action<IServiceCollection>? configure = null)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        // Pooling=False lets each context's connection really close on disposal, so the file is
        // not held open when DisposeAsync deletes it.
        services.AddDbContext<IxvoRiaDbContext>(o => o.UseSqlite($"Data Source={_file};Pooling=False"));
        services.AddSingleton<IHubContext<IxvoRiaHub>>(new NullHubContext());
        configure?.Invoke(services);
        Services = services.BuildServiceProvider();
        using var scope = Services.CreateScope();
        // EnsureCreated builds the schema straight from the model, without migrations, before any
        // test touches the tables.
        scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>().Database.EnsureCreated();
    }

    /// <summary>
    /// Each call opens and disposes its own scope, so tracked entities never carry over between
    /// calls. To see rows written by background work, a test simply calls again.
    /// </summary>
    public async Task<T> WithDbAsync<T>(Func<IxvoRiaDbContext, Task<T>> work)
    {
        using var scope = Services.CreateScope();
        return await work(scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>());
    }

    public async ValueTask DisposeAsync()
    {
        // The provider is disposed first so its contexts let go of the file; a deletion that still
        // fails with an IOException is ignored.
        await Services.DisposeAsync();
        try { File.Delete(_file); } catch (IOException) { }
    }

    /// <summary>
    /// Groups throws, so only code that sends through Clients can run against this host.
    /// </summary>
    private sealed class NullHubContext : IHubContext<IxvoRiaHub>
    {
        public IHubClients Clients { get; } = new NullClients();
        public IGroupManager Groups => throw new NotSupportedException();
    }

    /// <summary>
    /// One object serves as the client collection and as every proxy: each selector returns the
    /// object itself, and SendCoreAsync finishes without sending anything.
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

/// <summary>Channel resolution: no-filter and calibration frames stay unmapped, mappings win, unknown filters get one placeholder.</summary>
public class CoreChannelResolutionTests
{
    /// <summary>
    /// Null, whitespace and the listed sentinels count as no filter, while a real filter name such
    /// as Ha does not.
    /// </summary>
    [Theory]
    [InlineData(null, true)]
    [InlineData(" ", true)]
    [InlineData("none", true)]
    [InlineData("N/A", true)]
    [InlineData("Ha", false)]
    public void IsNoFilter_treats_blanks_and_sentinels_as_unfiltered(string? filter, bool expected) =>
        Assert.Equal(expected, ChannelResolver.IsNoFilter(filter));

    /// <summary>
    /// One telescope maps the filter name H to the seeded Ha channel, and the checks then walk each
    /// branch of resolution.
    /// </summary>
    [Fact]
    public async Task Catalog_and_resolver_follow_the_telescope_filter_mapping()
    {
        await using var host = new CoreTestHost();
        var telescope = new Telescope { Name = "Scope", Alias = "scope" };
        await host.WithDbAsync(async db =>
        {
            db.Telescopes.Add(telescope);
            db.TelescopeFilterMappings.Add(new TelescopeFilterMapping { TelescopeId = telescope.Id, ChannelId = SeededChannels.HaId, FilterName = "H" });
            return await db.SaveChangesAsync();
        });
        // The catalogue receives only a scope factory, so it reaches the database through scopes
        // of its own and not through the test's contexts.
        var catalog = new ChannelCatalog(host.Services.GetRequiredService<IServiceScopeFactory>());

        // A light frame with the mapped filter H resolves to Ha. The same filter on a dark frame
        // gives null, as does the sentinel None, and Lum has no explicit mapping.
        Assert.Equal(SeededChannels.HaId, await catalog.ResolveOrCreateChannelIdAsync(telescope.Id, "H", PhotoType.Light));
        Assert.Null(await catalog.ResolveOrCreateChannelIdAsync(telescope.Id, "H", PhotoType.Dark));
        Assert.Null(await catalog.ResolveOrCreateChannelIdAsync(telescope.Id, "None", PhotoType.Light));
        Assert.Null(await catalog.ResolveExplicitMappingAsync(telescope.Id, "Lum"));

        // An unmapped filter gets a placeholder channel even on a flat frame. The same placeholder
        // comes back for Lum when no telescope is given, and it is marked not valid.
        var placeholder = await catalog.ResolveOrCreateChannelIdAsync(telescope.Id, "Lum", PhotoType.Flat);
        Assert.NotNull(placeholder);
        Assert.Equal(placeholder, await catalog.ResolveOrCreateChannelIdAsync(null, "Lum", PhotoType.Light));
        Assert.False(catalog.GetChannel(placeholder)!.IsValid);

        // Of the three pairs only H resolves, to Ha. The placeholder-backed Lum and the empty
        // filter yield no entry, so the result has a single item.
        var resolved = await host.WithDbAsync(db => new ChannelResolver(db).ResolveBatchAsync(
            [(telescope.Id, "H"), (telescope.Id, "Lum"), (telescope.Id, "")]));
        Assert.Equal("Ha", Assert.Single(resolved).Value.Code);
    }

    /// <summary>
    /// Two light buckets in one session differ only by filter and carry no channel, so
    /// deduplication must leave both rows in place.
    /// </summary>
    [Fact]
    public async Task Channel_less_light_buckets_of_different_filters_are_not_merged()
    {
        await using var host = new CoreTestHost();
        var session = new Session { Telescope = new Telescope { Name = "Scope", Alias = "scope" }, SpaceObject = new SpaceObject { Name = "M31" } };
        await host.WithDbAsync(async db =>
        {
            foreach (var filter in new[] { "Ha", "OIII" })
                db.PhotoBuckets.Add(new PhotoBucket { Session = session, PhotoType = PhotoType.Light, Filter = filter, ExposureSeconds = 300 });
            return await db.SaveChangesAsync();
        });

        // DedupAsync returns false here because nothing was merged, and the count confirms both
        // buckets remain.
        Assert.False(await host.WithDbAsync(db => BucketDeduplicator.DedupAsync(db, session.Id)));
        Assert.Equal(2, await host.WithDbAsync(db => db.PhotoBuckets.CountAsync(b => b.SessionId == session.Id)));
    }
}

/// <summary>TaskRunnerService: lanes run independently, a row's lane wins over its handler's, and recovery after a restart.</summary>
public class CoreTaskRunnerTests
{
    /// <summary>
    /// RunContinuationsAsynchronously keeps SetResult from running the waiting handler inline on
    /// the test's thread.
    /// </summary>
    private sealed class Gate { public readonly TaskCompletionSource Release = new(TaskCreationOptions.RunContinuationsAsynchronously); }

    /// <summary>
    /// Declares lane siril and waits until the gate is released or the token is cancelled, so it
    /// occupies that lane for as long as the test wants.
    /// </summary>
    private sealed class SlowHandler(Gate gate) : ITaskHandler
    {
        public string Type => "slow";
        public string? Lane => "siril";
        public bool IsResumable => false;
        public async Task<string?> ExecuteAsync(TaskContext context, CancellationToken ct) { await gate.Release.Task.WaitAsync(ct); return "slow done"; }
    }

    /// <summary>
    /// Finishes at once and counts recoveries in a static field. That field is shared by every test
    /// in the process, so tests compare against the value read before starting rather than against
    /// zero.
    /// </summary>
    private sealed class QuickHandler : ITaskHandler, ITaskRecoveryParticipant
    {
        public static int Recovered;
        public string Type => "quick";
        public bool IsResumable => true;
        public Task<string?> ExecuteAsync(TaskContext context, CancellationToken ct) => Task.FromResult<string?>("quick done");
        public Task RecoverAsync(IServiceProvider scopedServices, CancellationToken ct) { Interlocked.Increment(ref Recovered); return Task.CompletedTask; }
    }

    /// <summary>
    /// The runner is a singleton built by hand with the dropping hub context and a null logger.
    /// Each test starts and stops it itself, since no host does.
    /// </summary>
    private static CoreTestHost Host(Gate gate) => new(s =>
    {
        s.AddSingleton(gate);
        s.AddScoped<ITaskHandler, SlowHandler>();
        s.AddScoped<ITaskHandler, QuickHandler>();
        s.AddSingleton(sp => new TaskRunnerService(sp.GetRequiredService<IServiceScopeFactory>(),
            sp.GetRequiredService<IHubContext<IxvoRiaHub>>(), NullLogger<TaskRunnerService>.Instance));
    });

    /// <summary>
    /// Polls the row up to 200 times, 25 ms apart, for about five seconds in all. Each read is
    /// untracked and uses a fresh scope, so it sees the runner's latest commit. A predicate that is
    /// always true just returns the current state.
    /// </summary>
    private static async Task<WorkTask> WaitForAsync(CoreTestHost host, Guid id, Func<WorkTask, bool> done)
    {
        for (int i = 0; i < 200; i++)
        {
            var task = await host.WithDbAsync(db => db.WorkTasks.AsNoTracking().SingleAsync(t => t.Id == id));
            if (done(task)) return task;
            await Task.Delay(25);
        }
        throw new TimeoutException($"Task {id} did not reach the expected state.");
    }

    [Fact]
    public async Task A_blocked_lane_does_not_hold_up_another_lane_but_holds_its_own()
    {
        var gate = new Gate();
        await using var host = Host(gate);
        var runner = host.Services.GetRequiredService<TaskRunnerService>();
        await runner.StartAsync(CancellationToken.None);
        try
        {
            // The slow task takes lane siril from its handler. The second task is put into the
            // same lane by the row's lane argument, while the third has no lane, so it can finish
            // while siril is blocked.
            var slow = await runner.EnqueueAsync("slow", "Slow");
            var queuedBehindSlow = await runner.EnqueueAsync("quick", "Quick in siril lane", lane: "siril");
            var quick = await runner.EnqueueAsync("quick", "Quick");

            var done = await WaitForAsync(host, quick, t => t.Status == WorkTaskStatus.Succeeded);
            Assert.Equal("quick done", done.ResultJson);
            // The task queued behind the slow one must still be Queued after the laneless task has
            // succeeded.
            Assert.Equal(WorkTaskStatus.Queued, (await WaitForAsync(host, queuedBehindSlow, _ => true)).Status);

            // Releasing the gate lets the slow task succeed, and after it the task waiting in the
            // same lane.
            gate.Release.SetResult();
            await WaitForAsync(host, slow, t => t.Status == WorkTaskStatus.Succeeded);
            await WaitForAsync(host, queuedBehindSlow, t => t.Status == WorkTaskStatus.Succeeded);
        }
        finally { gate.Release.TrySetResult(); await runner.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Recovery_requeues_resumable_work_and_fails_the_rest()
    {
        await using var host = Host(new Gate());
        // Four rows set up a restart: a Running resumable task, a Running non-resumable one, a
        // Running task whose type no handler serves, and a Queued one.
        var resumable = new WorkTask { Type = "quick", Title = "r", Status = WorkTaskStatus.Running };
        var interrupted = new WorkTask { Type = "slow", Title = "s", Status = WorkTaskStatus.Running };
        var unknown = new WorkTask { Type = "gone", Title = "g", Status = WorkTaskStatus.Running };
        var waiting = new WorkTask { Type = "quick", Title = "w", Status = WorkTaskStatus.Queued };
        await host.WithDbAsync(db => { db.WorkTasks.AddRange(resumable, interrupted, unknown, waiting); return db.SaveChangesAsync(); });
        // Recovered is static and shared, so its value is taken before the runner starts.
        int recoveredBefore = QuickHandler.Recovered;

        var runner = host.Services.GetRequiredService<TaskRunnerService>();
        await runner.StartAsync(CancellationToken.None);
        try
        {
            // Checks wait for RecoveryCompleted, with a ten-second limit, so they run only after
            // the restart handling has finished.
            await runner.RecoveryCompleted.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.True(QuickHandler.Recovered > recoveredBefore);
            // Resumable and queued work must run to success. The non-resumable and unknown-type
            // rows must end Failed with a message mentioning interruption.
            await WaitForAsync(host, resumable.Id, t => t.Status == WorkTaskStatus.Succeeded);
            await WaitForAsync(host, waiting.Id, t => t.Status == WorkTaskStatus.Succeeded);
            foreach (var id in new[] { interrupted.Id, unknown.Id })
            {
                var failed = await WaitForAsync(host, id, t => t.Status == WorkTaskStatus.Failed);
                Assert.Contains("interrupted", failed.ErrorMessage);
            }
        }
        finally { await runner.StopAsync(CancellationToken.None); }
    }
    [Fact]
    public async Task SnapshotActive_lists_queued_and_running_tasks_with_their_space_object()
    {
        await using var host = Host(new Gate());
        Guid cleanupTarget = Guid.NewGuid(), uploadTarget = Guid.NewGuid();
        var cleanup = new WorkTask { Type = "EntityCleanup", Title = "c", Status = WorkTaskStatus.Queued,
            PayloadJson = $"{{\"EntityType\":\"SpaceObject\",\"Id\":\"{cleanupTarget}\"}}" };
        var upload = new WorkTask { Type = "UnpackArchive", Title = "u", Status = WorkTaskStatus.Running,
            PayloadJson = $"{{\"UploadId\":\"{Guid.NewGuid()}\",\"SpaceObjectId\":\"{uploadTarget}\"}}" };
        var other = new WorkTask { Type = "EntityCleanup", Title = "o", Status = WorkTaskStatus.Queued,
            PayloadJson = $"{{\"EntityType\":\"Session\",\"Id\":\"{Guid.NewGuid()}\"}}" };
        var finished = new WorkTask { Type = "UnpackArchive", Title = "f", Status = WorkTaskStatus.Succeeded,
            PayloadJson = $"{{\"SpaceObjectId\":\"{uploadTarget}\"}}" };
        await host.WithDbAsync(db => { db.WorkTasks.AddRange(cleanup, upload, other, finished); return db.SaveChangesAsync(); });

        // SnapshotActive is called without StartAsync and must still list the stored Queued and
        // Running tasks (three here) while dropping the Succeeded one. The space object is read
        // from the payload: a SpaceObject cleanup gives its Id, an upload gives SpaceObjectId, and
        // a Session cleanup gives null.
        var active = host.Services.GetRequiredService<TaskRunnerService>().SnapshotActive().ToDictionary(t => t.Id);

        Assert.Equal(3, active.Count);
        Assert.Equal(cleanupTarget, active[cleanup.Id].SpaceObjectId);
        Assert.Equal(uploadTarget, active[upload.Id].SpaceObjectId);
        Assert.Equal(WorkTaskStatus.Running, active[upload.Id].State);
        Assert.Null(active[other.Id].SpaceObjectId);
    }
}
