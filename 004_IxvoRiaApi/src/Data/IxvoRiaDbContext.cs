/*
 * Gives the API one Entity Framework Core unit of work over its stored entities: each read-only
 * property hands out the context's set for one entity type, and queries run and changes are
 * tracked through that set until SaveChanges writes them together. The sets cover telescopes and
 * controllers, sessions and photos, stacks and their calibration links, shares, uploads and work
 * tasks, collaborations, sequences and imaging projects. Every set belongs to the same context
 * instance, so entities loaded from different sets share one change tracker.
 */
using Microsoft.EntityFrameworkCore;
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Procedures;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.Data;

public partial class IxvoRiaDbContext : DbContext
{
    /// <summary>
    /// The typed options carry the database provider and connection settings. Taking
    /// DbContextOptions of this exact class lets a dependency-injection registration build the
    /// context without a parameterless constructor, and base(options) passes them on to DbContext.
    /// </summary>
    public IxvoRiaDbContext(DbContextOptions<IxvoRiaDbContext> options) : base(options) { }

    /// <summary>
    /// Each expression-bodied getter calls Set&lt;T&gt;() on every access instead of keeping a
    /// field. DbContext caches one set per entity type, so repeated reads return the same tracked
    /// set, and since there is no setter no caller can replace or null it.
    /// </summary>
    public DbSet<SpaceObject> SpaceObjects => Set<SpaceObject>();
    public DbSet<TelescopeController> TelescopeControllers => Set<TelescopeController>();
    public DbSet<SequenceRoleBinding> SequenceRoleBindings => Set<SequenceRoleBinding>();
    public DbSet<Telescope> Telescopes => Set<Telescope>();
    public DbSet<TelescopeProcedure> TelescopeProcedures => Set<TelescopeProcedure>();
    public DbSet<Session> Sessions => Set<Session>();
    public DbSet<PhotoBucket> PhotoBuckets => Set<PhotoBucket>();
    public DbSet<Photo> Photos => Set<Photo>();
    public DbSet<Stack> Stacks => Set<Stack>();
    public DbSet<StackLightEntry> StackLightEntries => Set<StackLightEntry>();
    public DbSet<StackLightEntryPhoto> StackLightEntryPhotos => Set<StackLightEntryPhoto>();
    public DbSet<StackBiasAssignment> StackBiasAssignments => Set<StackBiasAssignment>();
    public DbSet<SessionBiasAssignment> SessionBiasAssignments => Set<SessionBiasAssignment>();
    public DbSet<LicenseInfo> LicenseInfos => Set<LicenseInfo>();
    /// <summary>
    /// The property and its entity type share the name UserSettings. Inside
    /// Set&lt;UserSettings&gt;() the generic argument position needs a type, so C# resolves the
    /// name to the type there and not to this property.
    /// </summary>
    public DbSet<UserSettings> UserSettings => Set<UserSettings>();
    public DbSet<PhotoShare> PhotoShares => Set<PhotoShare>();
    /// <summary>
    /// Same name for property and type, as with UserSettings above; outside a type position the
    /// bare name PhotoMetadata inside this class refers to this property.
    /// </summary>
    public DbSet<PhotoMetadata> PhotoMetadata => Set<PhotoMetadata>();
    public DbSet<ProcessedPhoto> ProcessedPhotos => Set<ProcessedPhoto>();
    public DbSet<ProcessedPhotoShare> ProcessedPhotoShares => Set<ProcessedPhotoShare>();
    public DbSet<ProcessedPhotoRun> ProcessedPhotoRuns => Set<ProcessedPhotoRun>();
    public DbSet<StackShare> StackShares => Set<StackShare>();
    public DbSet<Channel> Channels => Set<Channel>();
    public DbSet<TelescopeFilterMapping> TelescopeFilterMappings => Set<TelescopeFilterMapping>();
    public DbSet<TelescopeCalibrationShare> TelescopeCalibrationShares => Set<TelescopeCalibrationShare>();
    public DbSet<ChannelRehomeRequest> ChannelRehomeRequests => Set<ChannelRehomeRequest>();
    public DbSet<UploadBatch> UploadBatches => Set<UploadBatch>();
    public DbSet<UploadFile> UploadFiles => Set<UploadFile>();
    public DbSet<WorkTask> WorkTasks => Set<WorkTask>();
    public DbSet<CollaborationProject> CollaborationProjects => Set<CollaborationProject>();
    public DbSet<Collaborator> Collaborators => Set<Collaborator>();
    public DbSet<CollaborationSession> CollaborationSessions => Set<CollaborationSession>();
    public DbSet<CollaborationApplicationRequirement> CollaborationApplicationRequirements => Set<CollaborationApplicationRequirement>();
    public DbSet<CollaborationApplicationFrame> CollaborationApplicationFrames => Set<CollaborationApplicationFrame>();
    public DbSet<JoinedCollaboration> JoinedCollaborations => Set<JoinedCollaboration>();
    public DbSet<CollaborationAutoUploadLog> CollaborationAutoUploadLogs => Set<CollaborationAutoUploadLog>();
    public DbSet<CollaborationExternalStateMap> CollaborationExternalStateMaps => Set<CollaborationExternalStateMap>();
    public DbSet<JoinedCollaborationScopeItem> JoinedCollaborationScopeItems => Set<JoinedCollaborationScopeItem>();
    public DbSet<Sequence> Sequences => Set<Sequence>();
    public DbSet<SequenceItem> SequenceItems => Set<SequenceItem>();
    public DbSet<SequenceLink> SequenceLinks => Set<SequenceLink>();
    public DbSet<SequenceVariable> SequenceVariables => Set<SequenceVariable>();
    public DbSet<SequenceItemBinding> SequenceItemBindings => Set<SequenceItemBinding>();
    public DbSet<SequenceInstance> SequenceInstances => Set<SequenceInstance>();
    public DbSet<SequenceStepRun> SequenceStepRuns => Set<SequenceStepRun>();
    public DbSet<SequenceWatcherRun> SequenceWatcherRuns => Set<SequenceWatcherRun>();
    public DbSet<ImagingProject> ImagingProjects => Set<ImagingProject>();
    public DbSet<ProjectTarget> ProjectTargets => Set<ProjectTarget>();
    public DbSet<ProjectChannelGoal> ProjectChannelGoals => Set<ProjectChannelGoal>();
    public DbSet<ProjectConstraint> ProjectConstraints => Set<ProjectConstraint>();
    public DbSet<ProjectTelescopeAssignment> ProjectTelescopeAssignments => Set<ProjectTelescopeAssignment>();
    public DbSet<ProjectExecution> ProjectExecutions => Set<ProjectExecution>();
    public DbSet<ProjectExecutionGoal> ProjectExecutionGoals => Set<ProjectExecutionGoal>();
    public DbSet<ProjectCaptureIntent> ProjectCaptureIntents => Set<ProjectCaptureIntent>();
    public DbSet<ProjectFrameAssessment> ProjectFrameAssessments => Set<ProjectFrameAssessment>();
    public DbSet<ProjectSession> ProjectSessions => Set<ProjectSession>();
    /// <summary>
    /// EF Core still maps an entity type that is reached only through another entity's navigation.
    /// A property like these is what lets callers query that type directly as a root set, so a new
    /// entity type that needs top-level queries gets a line of the same form here.
    /// </summary>
    public DbSet<ProjectMosaicPanel> ProjectMosaicPanels => Set<ProjectMosaicPanel>();
}
