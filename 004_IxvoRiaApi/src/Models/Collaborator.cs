/*
 * Member of a collaboration project, carrying identity, an optional contributor telescope,
 * application review state, submission state and the frames supplied with the application.
 */
namespace IxvoRia.Api.Models;

public class Collaborator
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CollaborationProjectId { get; set; }
    public CollaborationProject? CollaborationProject { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public DateTimeOffset JoinedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// New collaborators start active.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public Guid? ContributorTelescopeId { get; set; }
    public Telescope? ContributorTelescope { get; set; }
    public string? ReturnToken { get; set; }
    public CollaboratorKind Kind { get; set; }
    public ContributorType ContributorType { get; set; }
    public string? RemoteInstallationId { get; set; }
    public DateTimeOffset? LastContributedAt { get; set; }
    /// <summary>
    /// The submission time, review time and decline reason are kept as separate nullable columns
    /// next to the application status.
    /// </summary>
    public ApplicationStatus ApplicationStatus { get; set; }
    public DateTimeOffset? ApplicationSubmittedAt { get; set; }
    public DateTimeOffset? ApplicationReviewedAt { get; set; }
    public string? ApplicationDeclineReason { get; set; }
    /// <summary>
    /// Submission state is tracked separately from application state and has its own timestamp.
    /// </summary>
    public SubmissionStatus SubmissionStatus { get; set; }
    public DateTimeOffset? SubmittedAt { get; set; }
    public ICollection<CollaborationApplicationFrame> ApplicationFrames { get; set; } = new List<CollaborationApplicationFrame>();
}
