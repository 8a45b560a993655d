using IxvoRia.Api.Data;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Procedures;
using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Services.Projects;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Procedures;

/// <summary>
/// The authority that turns a '<b>Get ready</b>' run's verdict into the gate on '<b>Projects</b>'.
/// </summary>
/// <remarks>
/// <para>
/// Each telescope that records a run in '<see cref="Telescope.GetReadyInstanceId"/>' is settled once the run
/// has ended or no longer exists: the claim is cleared and the verdict is written in one transaction.
/// </para>
/// <para>
/// A clean success is not the whole answer on its own: the controller may have dropped off or reconnected
/// during the run. <see cref="Telescope.GetReadyError"/> then says so instead of authorizing Projects.
/// </para>
/// </remarks>
public sealed class TelescopeReadinessReconciler
{
    private readonly IxvoRiaDbContext db;
    private readonly TelescopeProcedureResolver procedures;
    private readonly ProjectTelescopeAuthorizationReader cards;
    private readonly IHubContext<IxvoRiaHub> hub;
    private readonly TimeProvider timeProvider;
    private readonly ILogger<TelescopeReadinessReconciler> logger;
    private readonly IProjectRigCapabilityProbe? rigProbes;

    public TelescopeReadinessReconciler(
        IxvoRiaDbContext db,
        TelescopeProcedureResolver procedures,
        ProjectTelescopeAuthorizationReader cards,
        IHubContext<IxvoRiaHub> hub,
        TimeProvider timeProvider,
        ILogger<TelescopeReadinessReconciler> logger,
        IProjectRigCapabilityProbe? rigProbes = null)
    {
        this.db = db;
        this.procedures = procedures;
        this.cards = cards;
        this.hub = hub;
        this.timeProvider = timeProvider;
        this.logger = logger;
        this.rigProbes = rigProbes;
    }

    internal const string RunMissingError = "The Get ready run no longer exists.";
    internal const string CanceledError = "Get ready was cancelled.";
    internal const string ReconnectedError = "Get ready finished, but the controller reconnected while it ran, "
                                             + "so Projects were not authorized. Press Ready again.";
    internal const string OfflineError = "Get ready finished, but the controller is offline, so Projects were "
                                         + "not authorized. Press Ready again when it is back online.";
    internal const string ReconnectedAfterFailure = "The controller also reconnected while it ran, so Projects "
                                                    + "were not authorized. Press Ready again.";
    internal const string OfflineAfterFailure = "The controller is now offline, so Projects were not authorized.";
    internal const string FailedWithoutReason = "Get ready failed.";

    /// <summary>Settles every telescope whose run is recorded here. Returns how many it settled.</summary>
    public async Task<int> ReconcileAsync(CancellationToken ct = default)
    {
        // Ids are read up front and ordered so each pass settles telescopes in a stable order;
        // each one is re-read inside ReconcileOneAsync because this list may be stale.
        var telescopeIds = await db.Telescopes.AsNoTracking()
            .Where(x => x.GetReadyInstanceId != null)
            .OrderBy(x => x.Id)
            .Select(x => x.Id)
            .ToListAsync(ct);

        var settled = 0;
        foreach (var telescopeId in telescopeIds)
        {
            try
            {
                if (await ReconcileOneAsync(telescopeId, ct)) settled++;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // One telescope must not starve the rest of their verdicts.
                logger.LogError(ex, "Could not settle the Get ready run of telescope {TelescopeId}", telescopeId);
            }
            finally
            {
                // Cleared after every telescope, success or failure, so tracked entities from one
                // never leak into the next.
                db.ChangeTracker.Clear();
            }
        }
        return settled;
    }

    private async Task<bool> ReconcileOneAsync(Guid telescopeId, CancellationToken ct)
    {
        // Cleared again here because a failed earlier telescope may have left tracked entities
        // behind; stale tracked rows would otherwise be returned by the load inside the
        // transaction.
        db.ChangeTracker.Clear();
        var runId = await db.Telescopes.AsNoTracking()
            .Where(x => x.Id == telescopeId)
            .Select(x => x.GetReadyInstanceId)
            .SingleOrDefaultAsync(ct);
        if (runId is not { } settledRun) return false;

        var terminal = await db.SequenceInstances.AsNoTracking()
            .Where(x => x.Id == settledRun)
            .Select(x => new { x.Status, x.ErrorMessage, x.CreatedAt })
            .SingleOrDefaultAsync(ct);
        // A run that still exists but has not ended is left alone; only a finished run or a
        // vanished one is settled. A vanished run is treated as a withdrawal, never as success.
        if (terminal is not null && !SequenceInstanceStatuses.IsTerminal(terminal.Status)) return false;

        Telescope telescope;
        await using (var transaction = await db.Database.BeginTransactionAsync(ct))
        {
            var loaded = await db.Telescopes.Include(x => x.TelescopeController)
                .SingleOrDefaultAsync(x => x.Id == telescopeId, ct);
            // Ownership of the settlement is re-checked against the row just loaded: another instance may
            // have settled and redone this telescope between the read above and now.
            if (loaded is null || loaded.GetReadyInstanceId != settledRun) return false;

            telescope = loaded;
            // The claim is cleared in the same save as the verdict, so a telescope is never left
            // both unclaimed and without a verdict.
            telescope.GetReadyInstanceId = null;

            var keep = false;
            if (terminal is null)
            {
                Withdraw(telescope, RunMissingError);
            }
            else if (terminal.Status == SequenceInstanceStatus.Succeeded)
            {
                keep = Keep(telescope, terminal.CreatedAt, warning: null);
            }
            else if (terminal.Status == SequenceInstanceStatus.Failed)
            {
                var reason = string.IsNullOrWhiteSpace(terminal.ErrorMessage) ? FailedWithoutReason : terminal.ErrorMessage.Trim();
                // Out of tolerance is the one verdict the operator has not agreed yet, so no procedure may
                // talk the keep past it — whatever its failure policy says of the run's last phase.
                if (PolarAlignmentCheckState.Of(telescope).FoundOutOfToleranceSince(terminal.CreatedAt))
                {
                    Withdraw(telescope, reason);
                }
                else
                {
                    // Resolved only for failed runs that are within tolerance; a success needs no
                    // policy and an out-of-tolerance failure is withdrawn regardless.
                    var policy = await FailurePolicyAsync(telescopeId, ct);
                    if (policy == TelescopeProcedureFailurePolicy.AuthorizeAnyway) keep = Keep(telescope, terminal.CreatedAt, reason);
                    else Withdraw(telescope, reason);
                }
            }
            else
            {
                // Every terminal status other than Succeeded and Failed ends here and is reported
                // as a cancellation.
                Withdraw(telescope, CanceledError);
            }
            // Saved before the retry reset so both land in the same transaction; a failure in
            // either rolls back the verdict and the claim stays for the next pass.
            await db.SaveChangesAsync(ct);

            if (keep)
            {
                // A fresh authorization starts the assignments' retry budget afresh.
                await ProjectAssignmentRetryReset.ClearAsync(
                    db.ProjectTelescopeAssignments.Where(x => x.TelescopeId == telescopeId && !x.Project!.IsDeleted),
                    ct);
            }

            await transaction.CommitAsync(ct);

            // Invalidated only after commit, so a probe re-read cannot observe the pre-commit
            // state. Skipped on withdrawal because nothing newly authorizes the rig.
            if (keep && telescope.TelescopeControllerId is { } controllerId)
            {
                rigProbes?.InvalidateController(controllerId);
            }
        }

        try
        {
            // Announced after the settle is durable, so "Ready" never outruns the database, and last so
            // a failure here cannot undo it.
            await hub.Clients.Group("all").SendAsync(
                "ProjectTelescopeAuthorizationChanged", await cards.DescribeAsync(telescope, ct), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            logger.LogWarning(ex, "Telescope {TelescopeId} was settled, but its card could not be announced", telescopeId);
        }
        return true;
    }

    private static void Withdraw(Telescope telescope, string reason)
    {
        telescope.ProjectReadyAt = null;
        telescope.GetReadyError = reason;
    }

    private bool Keep(Telescope telescope, DateTimeOffset runCreatedAt, string? warning)
    {
        var controller = telescope.TelescopeController;
        var offline = controller is null
                      || !TelescopeOnlineStatus.IsOnline(telescope, controller)
                      || controller.OnlineSince is null;
        // Offline short-circuits before OnlineSince is read, so the null-forgiving access only
        // runs with a controller present. A reconnect strictly after the run was created means the
        // run's checks may describe a session that no longer exists; a reconnect at the same
        // instant still counts as the same session.
        if (offline || controller!.OnlineSince is { } reconnectedAt && reconnectedAt > runCreatedAt)
        {
            // A failed run kept by policy carries its reason first, e.g. "Homing failed." + " " +
            // OfflineAfterFailure; a clean success gets the standalone offline or reconnected
            // message instead.
            Withdraw(telescope, warning is not null
                ? warning + ' ' + (offline ? OfflineAfterFailure : ReconnectedAfterFailure)
                : (offline ? OfflineError : ReconnectedError));
            return false;
        }
        // ??= keeps an earlier ProjectReadyAt when the telescope was already authorized, so a
        // repeat success does not move the ready time forward.
        telescope.ProjectReadyAt ??= timeProvider.GetUtcNow();
        telescope.GetReadyError = warning;
        return true;
    }

    private async Task<TelescopeProcedureFailurePolicy> FailurePolicyAsync(Guid telescopeId, CancellationToken ct)
    {
        try
        {
            // The policy is read as currently configured, not as it was when the run started.
            var resolved = await procedures.ResolveAsync(telescopeId, TelescopeProcedureEvent.GetReady, ct);
            return resolved.FailurePolicy;
        }
        catch (InvalidOperationException ex)
        {
            // A get_ready definition cannot realistically vanish between the save and this run, but if it
            // did, the honest answer is the fail-closed one.
            logger.LogWarning(ex, "The Get ready procedure of telescope {TelescopeId} cannot be read; its failed run is treated as 'do not authorize'", telescopeId);
            return TelescopeProcedureFailurePolicy.DoNotAuthorize;
        }
    }
}
