using IxvoRia.Api.Data;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Services.Projects;
using IxvoRia.Api.Services.Projects.Sequencing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace IxvoRia.Tests.Projects;

/// <summary>
/// The scheduler's choice between Projects on one telescope, through the coordinator AddProjects
/// builds; only readiness (the rig checks), allocation and launch are stand-ins.
/// </summary>
public sealed class ProjectSchedulerTests
{
    /// <summary>
    /// Every time in these tests is relative to this instant, because the host's clock returns it
    /// unchanged.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.Parse("2026-12-13T23:00:00Z");

    /// <summary>
    /// Seeds one telescope and two projects. Each project has one target with one Ha goal of 20
    /// frames at 300 s. The low project has priority 1 and the high one 5. lowIsRunning adds a
    /// Running execution for the low project, and highHasWork false disables the high project's
    /// only goal.
    /// </summary>
    private static async Task<(ProjectsTestHost Host, Guid Telescope, ImagingProject Low, ImagingProject High)> SeedAsync(bool lowIsRunning, bool highHasWork = true)
    {
        var host = new ProjectsTestHost(Now, services =>
        {
            // These run after AddProjects, so they override its registrations. Readiness always
            // reports Ready, and allocation rejects every reservation.
            services.AddScoped<IProjectAssignmentReadinessService, ReadyRig>();
            services.AddScoped<IProjectAllocationService, NoAllocation>();
            services.AddSingleton<IProjectsAvailability, Online>();
            // Reaching a launch throws, so any test that starts an acquisition fails.
            services.AddScoped<IProjectAcquisitionLauncher, NoAcquisitionLauncher>();
            services.AddScoped<IxvoRia.Api.Services.Procedures.ITelescopeProcedureLauncher, RefusingProcedureLauncher>();
        });
        var telescope = ProjectsTestHost.OnlineTelescope(Now);
        var channel = new Channel { Name = "Narrow Ha", Code = "NHa", FilterName = "Ha" };
        // With goalEnabled false the project keeps its target and assignment but has no enabled
        // goal, which makes it a candidate with no allocatable work.
        ImagingProject Project(string name, int priority, bool goalEnabled = true)
        {
            var project = new ImagingProject { Name = name, Priority = priority, Status = ImagingProjectStatus.Active, ActivatedAt = Now.AddDays(-1) };
            var target = new ProjectTarget
            {
                Project = project, SpaceObject = new SpaceObject { Name = name }, TelescopeId = telescope.Id, Label = name, RaHours = 5.5, DecDegrees = -5,
                RequiredCameraRotationDegrees = 90, AcquisitionSettingsJson = ProjectSequenceValueCodecs.EncodeAcquisitionSettings(new(1, -10,
                    CenteringSettings.Default, ProjectSubsystemPolicy.Required, DitherSettings.Default, ProjectSubsystemPolicy.Disabled, null,
                    ProjectMeridianFlipSettings.Default)).GetRawText(),
            };
            target.Goals.Add(new ProjectChannelGoal { Target = target, Channel = channel, TargetFrames = 20, ExposureSeconds = 300, IsEnabled = goalEnabled, SelectionMode = ProjectChannelSelectionMode.Auto });
            project.Targets.Add(target);
            // The enabled assignment is what puts the project on this telescope's rig.
            project.Assignments.Add(new ProjectTelescopeAssignment { Project = project, TelescopeId = telescope.Id, IsEnabled = true });
            return project;
        }
        var low = Project("M 42", 1);
        var high = Project("IC 434", 5, highHasWork);
        await host.SeedAsync(db =>
        {
            db.Telescopes.Add(telescope);
            db.ImagingProjects.AddRange(low, high);
            if (lowIsRunning)
            {
                var target = low.Targets.Single();
                // Five of the goal's frames are planned for this execution, which started 30
                // minutes before Now.
                var execution = new ProjectExecution { ProjectId = low.Id, TargetId = target.Id, AssignmentId = low.Assignments.Single().Id, Status = ProjectExecutionStatus.Running, CreatedAt = Now.AddMinutes(-30) };
                execution.Goals.Add(new ProjectExecutionGoal { ExecutionId = execution.Id, GoalId = target.Goals.Single().Id, PlannedFrames = 5 });
                db.ProjectExecutions.Add(execution);
            }
        });
        return (host, telescope.Id, low, high);
    }

    [Fact]
    public async Task TheHigherPriorityProjectWinsAFreeRig()
    {
        var (host, telescopeId, low, high) = await SeedAsync(lowIsRunning: false);
        using var _ = host;
        var snapshot = await host.InScopeAsync(sp => sp.GetRequiredService<ProjectSchedulerCoordinator>().EvaluateAllAsync());

        var rig = Assert.Single(snapshot.Rigs);
        Assert.Equal(telescopeId, rig.TelescopeId);
        Assert.Equal(ProjectRigOwnerKind.Free, rig.Owner.Kind);
        Assert.Equal(high.Id, rig.WinnerProjectId);
        Assert.Equal("Winner", rig.Candidates.Single(x => x.ProjectId == high.Id).ReasonCode);
        Assert.Equal("LowerPriority", rig.Candidates.Single(x => x.ProjectId == low.Id).ReasonCode);
        Assert.Equal(["NoReservationAvailable"], rig.Actions);
    }

    [Fact]
    public async Task AnEligibleHigherPriorityProjectStopsTheRunningOne()
    {
        var (host, _, low, high) = await SeedAsync(lowIsRunning: true);
        using var __ = host;
        var snapshot = await host.InScopeAsync(sp => sp.GetRequiredService<ProjectSchedulerCoordinator>().EvaluateAllAsync());

        var rig = Assert.Single(snapshot.Rigs);
        Assert.Equal(ProjectRigOwnerKind.Stopping, rig.Owner.Kind);
        Assert.Equal(low.Id, rig.Owner.ProjectId);
        Assert.Equal(high.Id, rig.WinnerProjectId);
        Assert.Contains("RigStopRequested", rig.Actions);
        // A fresh scope with AsNoTracking reads the stored status, not an entity the coordinator
        // still tracks.
        var stopped = await host.InScopeAsync(sp => sp.GetRequiredService<IxvoRiaDbContext>().ProjectExecutions.AsNoTracking().SingleAsync());
        Assert.Equal(ProjectExecutionStatus.StopRequested, stopped.Status);
        // The stop reason names its cause ahead of the colon.
        Assert.StartsWith("HigherPriorityProject:", stopped.StopReason);
    }

    [Fact]
    public async Task AHigherPriorityProjectWithNoWorkLeavesTheRunningOneAlone()
    {
        var (host, _, low, high) = await SeedAsync(lowIsRunning: true, highHasWork: false);
        using var __ = host;
        var snapshot = await host.InScopeAsync(sp => sp.GetRequiredService<ProjectSchedulerCoordinator>().EvaluateAllAsync());

        var rig = Assert.Single(snapshot.Rigs);
        // A project with no enabled goal cannot win, so the running lower-priority project stays
        // the winner.
        Assert.Equal("NoAllocatableWork", rig.Candidates.Single(x => x.ProjectId == high.Id).ReasonCode);
        Assert.Equal(low.Id, rig.WinnerProjectId);
        Assert.DoesNotContain("RigStopRequested", rig.Actions);
        var running = await host.InScopeAsync(sp => sp.GetRequiredService<IxvoRiaDbContext>().ProjectExecutions.AsNoTracking().SingleAsync());
        Assert.Equal(ProjectExecutionStatus.Running, running.Status);
    }

    [Fact]
    public async Task AllocationReservesTheHigherPriorityProjectsOpenFrames()
    {
        var (host, telescopeId, _, high) = await SeedAsync(lowIsRunning: false);
        using var _ = host;
        var reservation = await host.InScopeAsync(sp => sp.GetRequiredService<ProjectAllocationService>().ReserveNextAsync(telescopeId, Now));

        Assert.True(reservation.Succeeded);
        Assert.Equal(high.Id, reservation.ProjectId);
        var execution = await host.InScopeAsync(sp => sp.GetRequiredService<IxvoRiaDbContext>().ProjectExecutions.AsNoTracking()
            .Include(x => x.Goals).SingleAsync());
        Assert.Equal(ProjectExecutionStatus.Reserved, execution.Status);
        // No frame has been accepted yet, so all 20 of the goal's frames are planned.
        Assert.Equal(20, execution.Goals.Single().PlannedFrames);
        // The planned request carries settings the sequence inputs decode again.
        using var request = System.Text.Json.JsonDocument.Parse(execution.PlannedRequestJson);
        Assert.Equal(ProjectSubsystemPolicy.Required,
            ProjectSequenceValueCodecs.DecodeAcquisitionSettings(request.RootElement.GetProperty("settings")).GuidingPolicy);
        // With the rig held by that reservation, nothing more is reserved.
        Assert.Equal("RigBusy", (await host.InScopeAsync(sp => sp.GetRequiredService<ProjectAllocationService>().ReserveNextAsync(telescopeId, Now))).RejectionCode);
    }

    [Fact]
    public async Task AcceptedFramesUseUpTheGoalBudgetAndRejectedOnesDoNot()
    {
        var (host, _, low, _) = await SeedAsync(lowIsRunning: true);
        using var __ = host;
        var target = low.Targets.Single();
        var goal = target.Goals.Single();
        var executionId = await host.InScopeAsync(sp => sp.GetRequiredService<IxvoRiaDbContext>().ProjectExecutions.Select(x => x.Id).SingleAsync());
        // Built directly over the host's scopes, with the system clock rather than the fixed one.
        var executions = new ProjectPlanExecutionCoordinator(host.Services.GetRequiredService<IServiceScopeFactory>(), TimeProvider.System);
        Task AddFramesAsync(ProjectEffectiveDecision decision, int count) => host.SeedAsync(db =>
        {
            for (var i = 0; i < count; i++)
            {
                // Each assessment hangs off a Matched capture intent for the same execution, goal
                // and channel.
                var intent = new ProjectCaptureIntent { ExecutionId = executionId, TargetId = target.Id, GoalId = goal.Id, ChannelId = goal.ChannelId, ExposureSeconds = 300, TargetName = "M 42", State = ProjectCaptureIntentState.Matched };
                db.ProjectCaptureIntents.Add(intent);
                db.ProjectFrameAssessments.Add(new ProjectFrameAssessment { ProjectId = low.Id, TargetId = target.Id, ExecutionId = executionId, GoalId = goal.Id, CaptureIntentId = intent.Id, PhotoId = Guid.NewGuid(), EffectiveDecision = decision });
            }
        });

        // Of the goal's 20 frames, 19 are accepted; a rejected one is retaken, so one frame is left.
        await AddFramesAsync(ProjectEffectiveDecision.Accepted, 19);
        await AddFramesAsync(ProjectEffectiveDecision.Rejected, 1);
        Assert.Equal(1, (await executions.SnapshotAsync(executionId)).RemainingGoalBudgets![goal.Id]);
        // 20 − 20 accepted = 0; the earlier rejected frame still does not count.
        await AddFramesAsync(ProjectEffectiveDecision.Accepted, 1);
        Assert.Equal(0, (await executions.SnapshotAsync(executionId)).RemainingGoalBudgets![goal.Id]);
    }

    /// <summary>A rig on which every requested goal is feasible and no constraint applies.</summary>
    private sealed class ReadyRig(IxvoRiaDbContext db) : IProjectAssignmentReadinessService
    {
        public async Task<ProjectAssignmentReadiness> EvaluateAsync(Guid assignmentId, Guid targetId, ProjectReadinessMode mode,
            IReadOnlyDictionary<Guid, int>? requestedFrames = null, CancellationToken ct = default)
        {
            var assignment = await db.ProjectTelescopeAssignments.AsNoTracking().SingleAsync(x => x.Id == assignmentId, ct);
            // One readiness entry per requested goal, echoing its frame count; a null request
            // yields no goals.
            var goals = (requestedFrames ?? new Dictionary<Guid, int>()).Select(x => new ProjectGoalReadiness(
                x.Key, targetId, Guid.Empty, "Ha", x.Value, true, ProjectChannelSelectionMode.SelectNamedFilter, "Ha", 300, null, [])).ToArray();
            return new ProjectAssignmentReadiness(assignment.ProjectId, assignmentId, assignment.TelescopeId, targetId, "target", mode,
                ProjectReadinessLevel.Ready, [], goals, [], null, new ProjectCapturePlan(1, []));
        }
    }

    /// <summary>
    /// Every reservation is refused, so the coordinator never gets an execution to launch.
    /// </summary>
    private sealed class NoAllocation : IProjectAllocationService
    {
        public Task<ProjectAllocationReservation> ReserveNextAsync(Guid telescopeId, DateTimeOffset now, CancellationToken ct = default)
            => Task.FromResult(ProjectAllocationReservation.Rejected(telescopeId, "NoAllocatableWork", "none"));
    }

    /// <summary>
    /// Availability never blocks: always online and always allowed to start new work.
    /// </summary>
    private sealed class Online : IProjectsAvailability
    {
        public ProjectsAvailabilityStatus Current => new(ProjectsAvailabilityState.Online, null);
        public bool CanStartNewWork => true;
    }
}
