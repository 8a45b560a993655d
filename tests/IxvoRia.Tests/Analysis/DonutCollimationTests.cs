using IxvoRia.Api.Drivers;
using IxvoRia.Api.Drivers.Collimation;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Services.Collimation;
using IxvoRia.Tests.Projects;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace IxvoRia.Tests.Analysis;

/// <summary>The collimation analysis on drawn frames: a donut with an offset shadow, and a field of
/// stars stretched toward one point.</summary>
public class DonutCollimationTests
{
    private static ushort[] Frame(int w, int h, Func<double, double, double> signal)
    {
        var rnd = new Random(3);
        var px = new ushort[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                double noise = 8 * Math.Sqrt(-2 * Math.Log(1 - rnd.NextDouble())) * Math.Cos(2 * Math.PI * rnd.NextDouble());
                px[y * w + x] = (ushort)Math.Clamp(1000 + noise + signal(x, y), 0, 65535);
            }
        return px;
    }

    [Fact]
    public void Shadow_method_reads_the_offset_of_the_secondary_shadow()
    {
        // Ring of radius 50 at (400, 300), shadow of radius 20 moved 5 px right and 3 px up, ring brighter on the right.
        static double Soft(double d) => 1 / (1 + Math.Exp(d / 1.5));
        var px = Frame(800, 600, (x, y) =>
            20000 * Soft(Math.Sqrt((x - 400) * (x - 400) + (y - 300) * (y - 300)) - 50)
                  * Soft(20 - Math.Sqrt((x - 405) * (x - 405) + (y - 297) * (y - 297))) * (1 + 0.2 * (x - 400) / 50));

        var a = DonutCollimationAnalyzer.Analyze(px, 800, 600);

        var m = a.Measurement!;
        Assert.Equal("shadow", m.Method);
        Assert.InRange(m.Error, Math.Sqrt(34) / 50 - 0.01, Math.Sqrt(34) / 50 + 0.01);
        Assert.InRange(m.AngleDegrees, 29, 33);
        Assert.InRange(m.Hfr, 49, 51);
        Assert.Same(a.Chosen, a.CropTarget);
        Assert.InRange(a.Chosen!.Break!.AngleDegrees, 0, 10);
    }

    [Fact]
    public void Field_lines_meet_where_the_stars_point()
    {
        // Stars stretched along the line to (500, 250): the axis sits 100 px right and 50 px up of the centre.
        var stars = new List<(double X, double Y)>();
        for (int i = 0; i < 6; i++) stars.Add((400 + 250 * Math.Cos(i * Math.PI / 3 + 0.3), 300 + 220 * Math.Sin(i * Math.PI / 3 + 0.3)));
        var px = Frame(800, 600, (x, y) => stars.Sum(s =>
        {
            double th = Math.Atan2(250 - s.Y, 500 - s.X), dx = x - s.X, dy = y - s.Y;
            double a = dx * Math.Cos(th) + dy * Math.Sin(th), b = -dx * Math.Sin(th) + dy * Math.Cos(th);
            return 8000 * Math.Exp(-(a * a / (2 * 6.0 * 6.0) + b * b / (2 * 2.5 * 2.5)));
        }));

        var r = DonutCollimationAnalyzer.Analyze(px, 800, 600, method: "fieldlines");

        Assert.Equal("fieldlines", r.Measurement!.Method);
        Assert.InRange(r.FieldLines!.Ix, 495, 505);
        Assert.InRange(r.FieldLines.Iy, 245, 255);
        Assert.InRange(r.Measurement.AngleDegrees, 24.6, 28.6);
    }

    [Fact]
    public async Task Centering_stops_as_mount_unavailable_when_the_East_calibration_nudge_fails()
    {
        // A star off centre in a 600x400 frame; the mount takes the North nudge and refuses the East one.
        var nudges = new List<MoveDirection>();
        var result = await StarCentering.RunAsync(
            () => Task.FromResult<StarShot?>(new StarShot(450, 300, 600, 400)),
            (dir, _) => { nudges.Add(dir); return Task.FromResult(dir != MoveDirection.East); },
            null, maxMoves: 20, tapMs: 200, maxTapFraction: 0.2, targetFraction: StarCentering.GoalFraction, zoneFraction: 0.5);

        Assert.Equal(CenteringOutcome.MountUnavailable, result.Outcome);
        Assert.Equal([MoveDirection.North, MoveDirection.East], nudges);
    }

    [Fact]
    public async Task Two_starts_at_once_on_one_telescope_run_one_session_and_a_cancel_ends_it()
    {
        var now = DateTimeOffset.UtcNow;
        using var host = new ProjectsTestHost(now);
        var telescope = ProjectsTestHost.OnlineTelescope(now);
        await host.SeedAsync(db => db.Telescopes.Add(telescope));
        var controller = new RacingController();
        var manager = new CollimationSessionManager(host.Services.GetRequiredService<IServiceScopeFactory>(), controller,
            new GeometricCollimationAdvisor(), host.Services.GetRequiredService<IHubContext<IxvoRiaHub>>(),
            NullLogger<CollimationSessionManager>.Instance);
        Task<CollimationStartOutcome> Start() => manager.StartAsync(telescope.Id, null, null, measureOnly: true, CancellationToken.None);

        // The first start waits inside CreateSession until the second has made its session too.
        var first = Task.Run(Start);
        await controller.FirstCreating.Task;
        var second = await Start();
        await manager.CancelAsync(telescope.Id);

        Assert.Equal(new[] { CollimationStartStatus.Started, CollimationStartStatus.AlreadyRunning },
            new[] { (await first).Status, second.Status }.Order());
        Assert.All(controller.Sessions, s => Assert.True(s.Disposed));
    }

    private sealed class RacingController : ICollimationControllerRegistry, ICollimationController
    {
        private readonly CountdownEvent _both = new(2);
        public TaskCompletionSource FirstCreating { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public List<WaitingSession> Sessions { get; } = [];
        public TelescopeType Type => TelescopeType.AsiAir;
        public bool CollimationAvailable => true;
        public bool IsAvailable(TelescopeType type) => true;
        public ICollimationController Get(TelescopeType type) => this;

        public ICollimationSession CreateSession(CollimationRunContext ctx)
        {
            var session = new WaitingSession();
            lock (Sessions) Sessions.Add(session);
            FirstCreating.TrySetResult();
            _both.Signal();
            _both.Wait(TimeSpan.FromSeconds(5));
            return session;
        }
    }

    /// <summary>A session whose measurement waits until the run is cancelled.</summary>
    private sealed class WaitingSession : ICollimationSession
    {
        public bool Disposed { get; private set; }
        public Task<AutofocusResult> AutofocusAsync(Action<FocusSample> onSample, CancellationToken ct) => throw new NotSupportedException();
        public Task DefocusAsync(int steps, CancellationToken ct) => throw new NotSupportedException();

        public async Task<CollimationMeasurement> MeasureAsync(int round, Action<CollimationFramePreview> onPreview, CancellationToken ct)
        {
            await Task.Delay(Timeout.Infinite, ct);
            throw new OperationCanceledException(ct);
        }

        public ValueTask DisposeAsync() { Disposed = true; return ValueTask.CompletedTask; }
    }
}
