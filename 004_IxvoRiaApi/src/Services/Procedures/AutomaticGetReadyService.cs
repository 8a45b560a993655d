using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs.Projects;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Procedures;
using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Services.Projects;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Procedures;

/// <summary>Runs a telescope's Get ready procedure automatically before
/// Project work.</summary>
public sealed class AutomaticGetReadyService
{
    private IxvoRiaDbContext db;
    private TelescopeProcedureResolver procedures;
    private ITelescopeProcedureLauncher launcher;
    private ProjectTelescopeAuthorizationReader cards;
    private IHubContext<IxvoRiaHub> hub;
    private ILogger<AutomaticGetReadyService> logger;

    public AutomaticGetReadyService(IxvoRiaDbContext db, TelescopeProcedureResolver procedures,
        ITelescopeProcedureLauncher launcher, ProjectTelescopeAuthorizationReader cards,
        IHubContext<IxvoRiaHub> hub, ILogger<AutomaticGetReadyService> logger)
    {
        this.db = db;
        this.procedures = procedures;
        this.launcher = launcher;
        this.cards = cards;
        this.hub = hub;
        this.logger = logger;
    }

    /// <summary>Runs the Get ready procedure of a Ready telescope before
    /// Project work.
    /// <para>Nothing is run when the telescope is not Ready, already has a
    /// Get ready run, was readied since it was last made Ready and not stood
    /// down after that, or has no Get ready procedure to run. When the launch
    /// fails, the failure policy decides whether the telescope stays
    /// authorized.</para></summary>
    public async Task<AutomaticGetReadyResult> BeforeProjectWorkAsync(
        Guid telescopeId, CancellationToken ct = default)
    {
        var telescope = await this.db.Telescopes
            .AsNoTracking()
            .Include(x => x.TelescopeController)
            .SingleOrDefaultAsync(x => x.Id == telescopeId, ct);
        // The first reads are untracked so that the common no-op paths never attach the telescope
        // to the context.
        if (!AutomaticGetReadyService.NeedsAsking(telescope))
            return new AutomaticGetReadyResult(AutomaticGetReadyOutcome.NotNeeded, null, null);
        if (await this.ReadiedAsync(telescope, ct))
            return new AutomaticGetReadyResult(AutomaticGetReadyOutcome.NotNeeded, null, null);

        var (configured, failurePolicy) = await this.GetReadyProcedureAsync(telescopeId, ct);
        if (configured == false)
            return new AutomaticGetReadyResult(AutomaticGetReadyOutcome.NotNeeded, null, null);

        // Re-read tracked, and check again on the fresh row.
        telescope = await this.db.Telescopes
            .Include(x => x.TelescopeController)
            .SingleOrDefaultAsync(x => x.Id == telescopeId, ct);
        // The checks repeat on the tracked row because another caller may have journaled a run or
        // readied the telescope in the meantime. Only this copy is changed and saved below.
        if (!AutomaticGetReadyService.NeedsAsking(telescope) || await this.ReadiedAsync(telescope, ct))
            return new AutomaticGetReadyResult(AutomaticGetReadyOutcome.NotNeeded, null, null);

        var previousError = telescope.GetReadyError;
        var previousAutomatic = telescope.AutomaticGetReadyInstanceId;
        // The same id goes into the journal and to the launcher, so the journaled run and the
        // started flow can be matched.
        var runId = Guid.NewGuid();

        // Journal this attempt as the telescope's automatic Get ready.
        telescope.GetReadyError = null;
        // A non-null GetReadyInstanceId makes NeedsAsking false, so later calls skip this
        // telescope while the run is journaled.
        telescope.GetReadyInstanceId = runId;
        telescope.AutomaticGetReadyInstanceId = runId;

        TelescopeProcedureLaunchResult result;
        try
        {
            result = await this.launcher.LaunchAsync(telescopeId, TelescopeProcedureEvent.GetReady, runId, ct);
        }
        catch
        {
            // No flow was started; don't leave this attempt journaled.
            telescope.GetReadyInstanceId = null;
            telescope.AutomaticGetReadyInstanceId = previousAutomatic;
            telescope.GetReadyError = previousError;
            throw;
        }

        if (result.Started)
        {
            this.logger.LogInformation("Telescope {TelescopeId} has not been readied since it was authorized or stood down; its Get ready was started as run {RunId} before Project work", telescopeId, runId);
            await this.AnnounceAsync(telescope, ct);
            return new AutomaticGetReadyResult(AutomaticGetReadyOutcome.Started, runId, null);
        }

        // The attempt didn't start: release the journal it held.
        telescope.GetReadyError = previousError;
        telescope.GetReadyInstanceId = null;
        telescope.AutomaticGetReadyInstanceId = previousAutomatic;

        // Busy and NothingToRun return with the journal restored and nothing saved. They never
        // touch authorization, so a later call can try again.
        if (result.FailureCode is "RigBusy" or "DefinitionBusy")
            return new AutomaticGetReadyResult(AutomaticGetReadyOutcome.Busy, null, result.Message);
        if (result.FailureCode == "NothingToRun")
            return new AutomaticGetReadyResult(AutomaticGetReadyOutcome.NotNeeded, null, null);

        // A launcher failure without a message falls back to a reason naming the telescope.
        var reason = result.Message ?? $"The Get ready procedure of '{telescope.Name}' could not be started.";
        if (failurePolicy == TelescopeProcedureFailurePolicy.AuthorizeAnyway)
        {
            // The work goes ahead; the failure is recorded for someone to see.
            if (telescope.GetReadyError != reason)
            {
                telescope.GetReadyError = reason;
                await this.db.SaveChangesAsync(ct);
                await this.AnnounceAsync(telescope, ct);
            }
            return new AutomaticGetReadyResult(AutomaticGetReadyOutcome.AuthorizedAnyway, null, reason);
        }

        telescope.GetReadyError = reason;
        // Clearing ProjectReadyAt withdraws the telescope's authorization. After this, NeedsAsking
        // is false until it is made Ready again.
        telescope.ProjectReadyAt = null;
        await this.db.SaveChangesAsync(ct);
        this.logger.LogWarning("Telescope {TelescopeId} needed Get ready before Project work, and it could not be started; the telescope is no longer authorized: {Reason}", telescopeId, reason);
        await this.AnnounceAsync(telescope, ct);
        return new AutomaticGetReadyResult(AutomaticGetReadyOutcome.Failed, null, reason);
    }

    private async Task<bool> ReadiedAsync(Telescope telescope, CancellationToken ct)
    {
        var readiedAt = await this.NewestRunAsync(telescope.Id, SequenceInstanceOrigin.TelescopeGetReady, ct);
        if (readiedAt == null)
            return false;

        // A Get ready from before the telescope was last made Ready doesn't count.
        if (readiedAt < telescope.ProjectReadyAt)
            return false;

        // A Project safe idle run after the last Get ready stands the
        // telescope down again.
        var standDownAt = await this.NewestRunAsync(telescope.Id, SequenceInstanceOrigin.ProjectSafeIdle, ct);
        // With no safe idle run, the Get ready stands. Equal timestamps count as readied.
        return standDownAt is not { } standDown || readiedAt >= standDown;
    }

    private Task<DateTimeOffset?> NewestRunAsync(
        Guid telescopeId, SequenceInstanceOrigin origin, CancellationToken ct)
        => this.db.SequenceInstances
            .AsNoTracking()
            .Where(x => x.TelescopeId == telescopeId && x.Origin == origin)
            .OrderByDescending(x => x.CreatedAt)
            .Select(x => (DateTimeOffset?)x.CreatedAt)
            .FirstOrDefaultAsync(ct);

    /// <summary>A telescope that is Ready for Project work and has no Get
    /// ready run journaled.</summary>
    private static bool NeedsAsking(Telescope? telescope)
        => telescope?.TelescopeController is { } controller
            && ProjectTelescopeAuthorization.IsReady(telescope, controller)
            && telescope.GetReadyInstanceId == null;

    private async Task<(bool Configured, TelescopeProcedureFailurePolicy FailurePolicy)> GetReadyProcedureAsync(
        Guid telescopeId, CancellationToken ct)
    {
        try
        {
            var resolved = await this.procedures.ResolveAsync(telescopeId, TelescopeProcedureEvent.GetReady, ct);
            // A CustomSequence counts as configured even with no steps. Other modes need at least
            // one step.
            return (resolved.Mode == TelescopeProcedureMode.CustomSequence || resolved.Steps.Count > 0, resolved.FailurePolicy);
        }
        catch (InvalidOperationException)
        {
            // An unresolvable procedure fails closed: the attempt is made and
            // fails under the strict policy.
            return (true, TelescopeProcedureFailurePolicy.DoNotAuthorize);
        }
    }

    /// <summary>Sends the telescope's card to everyone; best effort.</summary>
    private async Task AnnounceAsync(Telescope telescope, CancellationToken ct)
    {
        try
        {
            var card = await this.cards.DescribeAsync(telescope, ct);
            // Every connected client gets the card, not only those watching this telescope.
            await this.hub.Clients.Group("all")
                .SendAsync("ProjectTelescopeAuthorizationChanged", card, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            this.logger.LogWarning(ex, "The card of telescope {TelescopeId} could not be announced", telescope.Id);
        }
    }
}
