namespace IxvoRia.Api.Services.Projects;

/// <summary>
/// Result of matching a captured photo to its capture intent: the kind of match,
/// the photo, and optionally the matched intent, its project, a score and the
/// candidate intents considered.
/// </summary>
public sealed record ProjectCaptureMatchResult(
    ProjectCaptureMatchKind Kind,
    Guid PhotoId,
    Guid? IntentId = null,
    Guid? ProjectId = null,
    int? Score = null,
    IReadOnlyList<Guid>? CandidateIntentIds = null);
