using System.Collections.Concurrent;
using System.Text;
using IxvoRia.Api.Configuration;
using IxvoRia.Api.Data;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services.Provisioning;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace IxvoRia.Api.Services;

/// <summary>
/// The live-stack side that the rest of the server is registered against.
/// </summary>
public interface ILiveStackNotifier
{
    /// <summary>A light frame of the bucket is on disk: queues one LiveStack task for the bucket, none while one is queued or runs.</summary>
    Task LightFrameDownloadedAsync(Guid bucketId, CancellationToken ct = default);
}

/// <summary>
/// Keeps a running stack of a light bucket's downloaded frames: each pass stacks every downloaded
/// frame with Siril into <c>livestack/{bucketId}/live.fit</c> and renders <c>preview.png</c>, and
/// passes repeat while new frames keep arriving. One pass per bucket at a time.
/// </summary>
public sealed class LiveStackCoordinator : ILiveStackNotifier
{
    private sealed class BucketState
    {
        public int Running;
        public int PhotoCount;
        public DateTimeOffset? UpdatedAt;
    }

    private readonly ConcurrentDictionary<Guid, BucketState> _states = new();
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IStoragePathResolver _paths;
    private readonly ToolProvisioner _provisioner;
    private readonly IOptions<AppSettings> _settings;
    private readonly IHubContext<IxvoRiaHub> _hub;
    private readonly ILogger<LiveStackCoordinator> _logger;
    private readonly ITaskQueue _tasks;
    // One notification at a time looks for the bucket's task and queues it, so two at once queue one.
    private readonly SemaphoreSlim _enqueueGate = new(1, 1);

    public LiveStackCoordinator(
        IServiceScopeFactory scopeFactory,
        IStoragePathResolver paths,
        ToolProvisioner provisioner,
        IOptions<AppSettings> settings,
        IHubContext<IxvoRiaHub> hub,
        ILogger<LiveStackCoordinator> logger,
        ITaskQueue tasks)
    {
        _scopeFactory = scopeFactory;
        _paths = paths;
        _provisioner = provisioner;
        _settings = settings;
        _hub = hub;
        _logger = logger;
        _tasks = tasks;
    }

    public async Task LightFrameDownloadedAsync(Guid bucketId, CancellationToken ct = default)
    {
        var correlation = $"livestack:{bucketId}";
        await _enqueueGate.WaitAsync(ct);
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
            if (await db.WorkTasks.AnyAsync(t => t.CorrelationId == correlation && (t.Status == WorkTaskStatus.Queued || t.Status == WorkTaskStatus.Running), ct))
                return;
            await _tasks.EnqueueAsync(LiveStackTaskHandler.TaskType, "Live stack", new LiveStackJob(bucketId), correlation, ct: ct);
        }
        finally
        {
            _enqueueGate.Release();
        }
    }

    /// <summary>True while a pass for the bucket is running.</summary>
    public bool HasActiveWork(Guid bucketId) => _states.TryGetValue(bucketId, out var s) && Volatile.Read(ref s.Running) == 1;

    /// <summary>The bucket's live-stack progress.</summary>
    public LiveStackStatus StatusFor(Guid bucketId)
    {
        var state = _states.GetValueOrDefault(bucketId);
        return new LiveStackStatus(bucketId, HasActiveWork(bucketId), PreviewFileFor(bucketId) is not null,
            state?.PhotoCount ?? 0, state?.UpdatedAt);
    }

    /// <summary>The preview PNG of the bucket's live stack, or null when none has been rendered.</summary>
    public string? PreviewFileFor(Guid bucketId)
    {
        var path = Path.Combine(WorkDir(bucketId), "preview.png");
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Stacks the bucket until no new downloaded frame is left, calling <paramref name="onPassStart"/>
    /// with the previous frame count before each pass. Returns the frame count of the last stack
    /// (0 when another pass already runs for the bucket or it holds no downloaded frame).
    /// </summary>
    public async Task<int> RunLoopForTaskAsync(Guid bucketId, Func<int, Task> onPassStart, CancellationToken ct)
    {
        var state = _states.GetOrAdd(bucketId, _ => new BucketState());
        if (Interlocked.CompareExchange(ref state.Running, 1, 0) != 0)
        {
            _logger.LogInformation("Live stack for bucket {BucketId} is already running", bucketId);
            return 0;
        }
        try
        {
            while (true)
            {
                var (telescopeId, frames) = await LoadFramesAsync(bucketId, ct);
                if (frames.Count == 0 || frames.Count == state.PhotoCount) return state.PhotoCount;

                await onPassStart(state.PhotoCount);
                await StackAsync(bucketId, frames, ct);
                state.PhotoCount = frames.Count;
                state.UpdatedAt = DateTimeOffset.UtcNow;
                await _hub.Clients.Group("all").SendAsync("LiveStackUpdated",
                    new LiveStackUpdatedEvent(telescopeId ?? Guid.Empty, bucketId, frames.Count, state.UpdatedAt.Value), ct);
            }
        }
        finally
        {
            Volatile.Write(ref state.Running, 0);
        }
    }

    private string WorkDir(Guid bucketId) => Path.Combine(_paths.BasePath, "livestack", bucketId.ToString("N"));

    private async Task<(Guid? TelescopeId, List<string> Frames)> LoadFramesAsync(Guid bucketId, CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        var bucket = await db.PhotoBuckets.AsNoTracking()
            .Include(b => b.Session)
            .Include(b => b.Photos)
            .FirstOrDefaultAsync(b => b.Id == bucketId, ct);
        if (bucket is null) return (null, []);
        var frames = bucket.Photos
            .Where(p => p.DownloadStatus == DownloadStatus.Downloaded)
            .OrderBy(p => p.CapturedAt)
            .Select(p => _paths.ToAbsolute(p.LocalPath))
            .Where(p => p is not null && new FileInfo(p).Exists && new FileInfo(p).Length > 0)
            .Select(p => p!)
            .ToList();
        return (bucket.Session?.TelescopeId, frames);
    }

    /// <summary>One Siril pass: convert, register (two or more frames), stack, autostretch, save PNG.</summary>
    private async Task StackAsync(Guid bucketId, List<string> frames, CancellationToken ct)
    {
        var workDir = WorkDir(bucketId);
        var inputDir = Path.Combine(workDir, "frames");
        var processDir = Path.Combine(workDir, "process");
        if (Directory.Exists(inputDir)) Directory.Delete(inputDir, recursive: true);
        if (Directory.Exists(processDir)) Directory.Delete(processDir, recursive: true);
        Directory.CreateDirectory(inputDir);
        Directory.CreateDirectory(processDir);
        for (int i = 0; i < frames.Count; i++)
            FileLinker.LinkOrCopy(Path.Combine(inputDir, $"frame_{i + 1:D5}.fit"), frames[i]);

        var liveStem = Path.Combine(workDir, "live");
        var previewStem = Path.Combine(workDir, "preview-next");
        var script = new StringBuilder();
        script.AppendLine("requires 0.99.8");
        script.AppendLine("setext fit");
        script.AppendLine($"cd {SirilScript.Quote(inputDir)}");
        script.AppendLine($"convert live {SirilScript.QuoteOption("-out=", processDir)}");
        script.AppendLine($"cd {SirilScript.Quote(processDir)}");
        if (frames.Count > 1)
        {
            script.AppendLine("register live_");
            script.AppendLine($"stack r_live_ rej 3 3 -norm=addscale -output_norm {SirilScript.QuoteOption("-out=", liveStem)}");
        }
        else
        {
            script.AppendLine("load live_00001");
            script.AppendLine($"save {SirilScript.Quote(liveStem)}");
        }
        script.AppendLine($"load {SirilScript.Quote(liveStem)}");
        script.AppendLine("autostretch");
        script.AppendLine($"savepng {SirilScript.Quote(previewStem)}");
        var scriptPath = Path.Combine(workDir, "live.ssf");
        await File.WriteAllTextAsync(scriptPath, script.ToString(), ct);

        var output = await SirilCli.RunAsync(scriptPath, _provisioner.SirilCliPath ?? _settings.Value.SirilPath, ct);
        var rendered = previewStem + ".png";
        if (!File.Exists(rendered))
            throw new InvalidOperationException($"Siril did not render the live-stack preview.\n{output}");
        // Replaced in one move, so the preview endpoint never serves a half-written file.
        File.Move(rendered, Path.Combine(workDir, "preview.png"), overwrite: true);
        try { Directory.Delete(processDir, recursive: true); } catch (IOException) { }
    }
}
