using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Services.Projects.Constraints;
using IxvoRia.Api.Services.Sequencing;
using Microsoft.Extensions.DependencyInjection;

namespace IxvoRia.Tests.Projects;

/// <summary>The darkness and altitude constraints, evaluated through the registry AddProjects builds.</summary>
public sealed class ProjectConstraintTests
{
    private static readonly SiteLocation Paris = new(48.85, 2.35);
    private static readonly ObjectCoordinates Polaris = new(2.53, 89.26);

    private static ProjectConstraintSetEvaluation Evaluate(DateTimeOffset now, string typeId, string config, SiteLocation? site = null,
        ObjectCoordinates? target = null)
    {
        using var host = new ProjectsTestHost(now);
        var registry = host.Services.GetRequiredService<ProjectConstraintRegistry>();
        return registry.EvaluateAll([new ProjectConstraintDefinition(Guid.NewGuid(), typeId, config)],
            new ProjectConstraintEvaluationContext("M 42", target ?? Polaris, Guid.NewGuid(), "Redcat", site ?? Paris));
    }

    [Theory]
    // Winter midnight in Paris is astronomically dark; noon is not, and the next darkness is reported.
    [InlineData("2026-12-13T23:30:00Z", ProjectConstraintVerdict.Satisfied, null)]
    [InlineData("2026-12-13T12:00:00Z", ProjectConstraintVerdict.Unsatisfied, "SkyTooBright")]
    public void DarknessFollowsTheSun(string at, ProjectConstraintVerdict expected, string? issue)
    {
        var now = DateTimeOffset.Parse(at);
        var result = Evaluate(now, "Darkness", """{"version":1,"requirement":"AstronomicalTwilight"}""");
        Assert.Equal(expected, result.Verdict);
        Assert.Equal(issue, result.Results.Single().IssueCode);
        if (expected == ProjectConstraintVerdict.Unsatisfied)
            Assert.True(result.NextEvaluationAt > now && result.NextEvaluationAt < now.AddHours(12));
    }

    [Fact]
    public void DarknessWindowIsShiftedByTheSunsetOffset()
    {
        var dusk = SunAltitudeSolver.NextTimeBelow(Paris, -18, DateTimeOffset.Parse("2026-12-13T12:00:00Z"))!.Value;
        const string config = """{"version":1,"requirement":"AstronomicalTwilight","sunsetOffsetMinutes":60}""";
        // Thirty minutes after dusk the window opened an hour late is still closed, ninety minutes after it is open.
        var early = Evaluate(dusk.AddMinutes(30), "Darkness", config);
        Assert.Equal(ProjectConstraintVerdict.Unsatisfied, early.Verdict);
        Assert.InRange(early.NextEvaluationAt!.Value, dusk.AddMinutes(59), dusk.AddMinutes(61));
        Assert.Equal(ProjectConstraintVerdict.Satisfied, Evaluate(dusk.AddMinutes(90), "Darkness", config).Verdict);
    }

    [Theory]
    // Polaris never sets from Paris; a target at -80° never rises; 90° is not an allowed minimum; a number sent as text is refused.
    [InlineData(89.26, """{"version":1,"minimumAltitudeDegrees":30,"minimumContinuousMinutes":60}""", ProjectConstraintVerdict.Satisfied, null)]
    [InlineData(-80.0, """{"version":1,"minimumAltitudeDegrees":30,"minimumContinuousMinutes":60}""", ProjectConstraintVerdict.Unsatisfied, "AltitudeNeverSatisfied")]
    [InlineData(89.26, """{"version":1,"minimumAltitudeDegrees":90,"minimumContinuousMinutes":60}""", ProjectConstraintVerdict.Unknown, "MinimumAltitudeOutOfRange")]
    [InlineData(89.26, """{"version":1,"minimumAltitudeDegrees":"30","minimumContinuousMinutes":60}""", ProjectConstraintVerdict.Unknown, "MinimumAltitudeOutOfRange")]
    [InlineData(89.26, """{"version":"1","minimumAltitudeDegrees":30,"minimumContinuousMinutes":60}""", ProjectConstraintVerdict.Unknown, "ConstraintVersionUnsupported")]
    public void AltitudeWindowNeedsTheTargetHighEnough(double dec, string config, ProjectConstraintVerdict expected, string? issue)
    {
        var result = Evaluate(DateTimeOffset.Parse("2026-12-13T23:30:00Z"), "AltitudeWindow", config, target: new ObjectCoordinates(2.53, dec));
        Assert.Equal(expected, result.Verdict);
        Assert.Equal(issue, result.Results.Single().IssueCode);
    }

    [Theory]
    [InlineData("Darkness", """{"version":1,"requirement":"AstronomicalTwilight"}""")]
    [InlineData("AltitudeWindow", """{"version":1,"minimumAltitudeDegrees":30,"minimumContinuousMinutes":60}""")]
    public void AnImplausibleSiteLeavesTheConstraintUnknown(string typeId, string config)
    {
        var result = Evaluate(DateTimeOffset.Parse("2026-12-13T23:30:00Z"), typeId, config, new SiteLocation(120, 0));
        Assert.Equal(ProjectConstraintVerdict.Unknown, result.Verdict);
        Assert.Equal("ObservingSiteMissing", result.Results.Single().IssueCode);
    }
}
