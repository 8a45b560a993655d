namespace IxvoRia.Api.Services.Projects.Sequencing;

/// <summary>
/// Durable aggregate written back to Project.CaptureReportJson. This is
/// deliberately separate from execution history: history drives resume, while
/// this report drives acquisition display and future analysis.
/// </summary>
public sealed record ProjectCaptureReport(
    int Version,
    IReadOnlyDictionary<Guid, int> CompletedByGoalId,
    bool StopRequested,
    string? StopReason);
