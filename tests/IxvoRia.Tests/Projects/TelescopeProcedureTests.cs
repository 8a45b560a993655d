/*
 * The tests check TelescopeProcedureRules.Validate on step lists for each event, the stand-down
 * settings decoder, and AutomaticGetReadyService driven by a launcher that refuses to start. For
 * each failure policy they check both the returned result and the stored telescope row.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.Models.Procedures;
using IxvoRia.Api.Services.Procedures;
using IxvoRia.Api.Services.Projects.Sequencing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace IxvoRia.Tests.Projects;

/// <summary>A procedure's step order rules, and what a failed automatic Get ready does to the telescope.</summary>
public sealed class TelescopeProcedureTests
{
    [Theory]
    [InlineData(TelescopeProcedureEvent.GetReady, "Unpark,OpenFlatPanel,Autofocus", "")]
    [InlineData(TelescopeProcedureEvent.GetReady, "Autofocus,OpenFlatPanel", "StepOrder")]
    [InlineData(TelescopeProcedureEvent.GetReady, "Unpark,Unpark", "DuplicateStep")]
    [InlineData(TelescopeProcedureEvent.GetReady, "SelectFilter", "StepArgumentRequired")]
    [InlineData(TelescopeProcedureEvent.GetReady, "SelectFilter:Ha,Teleport", "UnknownStep")]
    [InlineData(TelescopeProcedureEvent.StandDown, "CloseFlatPanel,Park", "")]
    [InlineData(TelescopeProcedureEvent.StandDown, "CloseFlatPanel", "MountDispositionRequired")]
    [InlineData(TelescopeProcedureEvent.StandDown, "Park,GoHome", "MountDispositionConflict")]
    [InlineData(TelescopeProcedureEvent.StandDown, "Unpark,Park", "StepNotForEvent")]
    public void StepListsAreCheckedBeforeTheyAreSaved(TelescopeProcedureEvent @event, string steps, string codes)
    {
        // The problem codes are joined in order, so an empty string means the list passed;
        // "SelectFilter:Ha" shows an argument after a colon, and the bare "SelectFilter" lacks
        // one.
        var problems = TelescopeProcedureRules.Validate(@event, steps.Split(','));
        Assert.Equal(codes, string.Join(",", problems.Select(x => x.Code)));
    }

    [Fact]
    public void StandDownSettingsReadTheWarmFlagWhateverTheCaseOfItsName()
    {
        // The flag's key starts with a capital letter, unlike the camel-case "version" and
        // "steps".
        using var json = System.Text.Json.JsonDocument.Parse("""{"version":4,"steps":["Park"],"WarmAfterwards":true}""");
        Assert.True(ProjectSequenceValueCodecs.DecodeSafeIdleSettings(json.RootElement).WarmAfterwards);
    }

    [Theory]
    // A Get ready that cannot start withdraws the telescope's authorization unless its policy says to authorize anyway.
    [InlineData(TelescopeProcedureFailurePolicy.DoNotAuthorize, AutomaticGetReadyOutcome.Failed, false)]
    [InlineData(TelescopeProcedureFailurePolicy.AuthorizeAnyway, AutomaticGetReadyOutcome.AuthorizedAnyway, true)]
    public async Task AFailedGetReadyFollowsTheFailurePolicy(TelescopeProcedureFailurePolicy policy, AutomaticGetReadyOutcome expected, bool stillReady)
    {
        var now = DateTimeOffset.Parse("2026-12-13T20:00:00Z");
        // This registration replaces the launcher, so the Get ready procedure cannot start.
        using var host = new ProjectsTestHost(now, services =>
            services.AddScoped<ITelescopeProcedureLauncher, RefusingProcedureLauncher>());
        var telescope = ProjectsTestHost.OnlineTelescope(now);
        await host.SeedAsync(db =>
        {
            db.Telescopes.Add(telescope);
            db.TelescopeProcedures.Add(new TelescopeProcedure
            {
                TelescopeId = telescope.Id, Event = TelescopeProcedureEvent.GetReady, Mode = TelescopeProcedureMode.Steps,
                StepsJson = TelescopeProcedureDocument.Encode(["Unpark", "OpenFlatPanel"]), FailurePolicy = policy,
            });
        });

        // Each call gets its own scope, and the stored row is read without tracking, so the
        // assertions see what was saved.
        var result = await host.InScopeAsync(sp => sp.GetRequiredService<AutomaticGetReadyService>().BeforeProjectWorkAsync(telescope.Id));
        var stored = await host.InScopeAsync(sp => sp.GetRequiredService<IxvoRiaDbContext>().Telescopes.AsNoTracking().SingleAsync());

        Assert.Equal(expected, result.Outcome);
        Assert.Equal(stillReady, result.MayStartProjectWork);
        // Only ProjectReadyAt depends on the policy; in both cases the launcher's message is
        // stored as GetReadyError and no instance id is kept.
        Assert.Equal(stillReady, stored.ProjectReadyAt is not null);
        Assert.Equal("The rig refused the procedure.", stored.GetReadyError);
        Assert.Null(stored.GetReadyInstanceId);
    }
}
