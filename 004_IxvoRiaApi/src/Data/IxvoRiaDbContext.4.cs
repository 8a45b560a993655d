using System.Security.Cryptography;
using System.Text;
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Sequencing;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Data;

public class IxvoRiaDbContext : DbContext
{
    public DbSet<Equipment> EquipmentItems => Set<Equipment>();
    public DbSet<Camera> Cameras => Set<Camera>();
    public DbSet<Telescope> Telescopes => Set<Telescope>();
    public DbSet<ImagingGear> ImagingGear => Set<ImagingGear>();
    public DbSet<SpaceObject> SpaceObjects => Set<SpaceObject>();
    public DbSet<Session> Sessions => Set<Session>();
    public DbSet<Photo> Photos => Set<Photo>();
    public DbSet<PhotoCalibration> PhotoCalibrations => Set<PhotoCalibration>();
    public DbSet<SourceSet> SourceSets => Set<SourceSet>();
    public DbSet<PixInsightFeatureFlag> PixInsightFeatureFlags => Set<PixInsightFeatureFlag>();
    public DbSet<MimicHistoryEntry> MimicHistory => Set<MimicHistoryEntry>();
    public DbSet<MakingOfPost> MakingOfPosts => Set<MakingOfPost>();
    public DbSet<MakingOfComment> MakingOfComments => Set<MakingOfComment>();
    public DbSet<AcquisitionBook> AcquisitionBooks => Set<AcquisitionBook>();
    public DbSet<Sequence> Sequences => Set<Sequence>();
    public DbSet<SequenceItem> SequenceItems => Set<SequenceItem>();
    public DbSet<SequenceVariable> SequenceVariables => Set<SequenceVariable>();
    public DbSet<SequenceItemBinding> SequenceItemBindings => Set<SequenceItemBinding>();
    public DbSet<SequenceAutofocusSnapshot> SequenceAutofocusSnapshots => Set<SequenceAutofocusSnapshot>();
    public DbSet<SequenceTarget> SequenceTargets => Set<SequenceTarget>();
    public DbSet<SequenceExecution> SequenceExecutions => Set<SequenceExecution>();
    public DbSet<SequenceItemExecutionRecord> SequenceItemExecutionRecords => Set<SequenceItemExecutionRecord>();
    public DbSet<TargetSurveyItem> TargetSurveyItems => Set<TargetSurveyItem>();
    public DbSet<RemoteInstallation> RemoteInstallations => Set<RemoteInstallation>();
    public DbSet<CollaborationProject> CollaborationProjects => Set<CollaborationProject>();
    public DbSet<Collaborator> Collaborators => Set<Collaborator>();
    public DbSet<CollaborationSession> CollaborationSessions => Set<CollaborationSession>();
    public DbSet<CollaborationApplicationRequirement> CollaborationApplicationRequirements => Set<CollaborationApplicationRequirement>();
    public DbSet<CollaborationApplicationFrame> CollaborationApplicationFrames => Set<CollaborationApplicationFrame>();
    public DbSet<UploadBatch> UploadBatches => Set<UploadBatch>();
    public DbSet<WorkTask> WorkTasks => Set<WorkTask>();
    public DbSet<SubscriberOutbox> SubscriberOutbox => Set<SubscriberOutbox>();

    public IxvoRiaDbContext(DbContextOptions<IxvoRiaDbContext> options) : base(options) { }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // All equipment kinds share one table, and EquipmentType decides which subclass a row
        // loads as.
        modelBuilder.Entity<Equipment>()
            .HasDiscriminator(e => e.EquipmentType)
            .HasValue<Camera>(EquipmentType.Camera)
            .HasValue<Telescope>(EquipmentType.Telescope)
            .HasValue<ImagingGear>(EquipmentType.ImagingGear);

        modelBuilder.Entity<PixInsightFeatureFlag>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.FlagName).IsRequired().HasMaxLength(100);

            // A flag may repeat only when the value or the equipment part differs.
            e.HasIndex(x => new { x.FlagName, x.Value, x.EquipmentPartId })
                .IsUnique();
        });

        // Dates are stored as round-trip "O" strings, for example
        // "2024-03-01T21:30:00.0000000+01:00", so the offset survives storage and text ordering
        // follows time order only when offsets match.
        var dateTimeOffsetConverter = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<
            DateTimeOffset, string>(
            v => v.ToString("O"),
            v => DateTimeOffset.Parse(v, null, System.Globalization.DateTimeStyles.RoundtripKind));

        // Null is stored as null, and both null and empty text read back as null, so an empty
        // column never reaches DateTimeOffset.Parse.
        var nullableDateTimeOffsetConverter = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<
            DateTimeOffset?, string?>(
            v => v.HasValue ? v.Value.ToString("O") : null,
            v => !string.IsNullOrEmpty(v) ? DateTimeOffset.Parse(v, null, System.Globalization.DateTimeStyles.RoundtripKind) : null);

        modelBuilder.Entity<SpaceObject>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Name).IsRequired().HasMaxLength(200);
            e.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);
            // The unique name index also covers soft-deleted rows, so a deleted object's name
            // cannot be reused until that row is removed.
            e.HasIndex(x => x.Name).IsUnique();
            // Soft-deleted objects vanish from every query on SpaceObjects, including navigation
            // loads from Session or CollaborationProject, unless a query calls IgnoreQueryFilters.
            e.HasQueryFilter(x => !x.IsDeleted);
        });

        modelBuilder.Entity<Session>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);
            // Restrict blocks removing a space object while any session still points at it, so
            // sessions must be cleared or reassigned first.
            e.HasOne(s => s.SpaceObjectRef)
                .WithMany()
                .HasForeignKey(s => s.SpaceObjectId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.Restrict);
            // These members are ignored, so EF never stores or loads them and they hold only what
            // the application sets in memory.
            e.Ignore(x => x.Objects);
            // Deleting a session deletes its photos, which in turn null out links from photos
            // derived from them and from survey items that chose them as best photo.
            e.HasMany(s => s.Photos)
                .WithOne()
                .HasForeignKey(p => p.SessionId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasOne(s => s.Telescope)
                .WithMany()
                .HasForeignKey(s => s.TelescopeId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.SetNull);
            e.HasOne(s => s.Camera)
                .WithMany()
                .HasForeignKey(s => s.CameraId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.SetNull);
            e.HasOne(s => s.ImagingGear)
                .WithMany()
                .HasForeignKey(s => s.ImagingGearId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.SetNull);
            e.Ignore(x => x.TelescopeIds);
            e.Ignore(x => x.CameraIds);
            e.Ignore(x => x.ImagingGearIds);

            e.HasIndex(x => new { x.IsPublished, x.IsPortfolioHighlight });
            e.HasIndex(x => x.SequenceExecutionId);
            e.HasIndex(x => x.ParentSessionId);
        });

        modelBuilder.Entity<Photo>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);
            e.HasOne(p => p.DerivedFromSourceSet)
                .WithMany()
                .HasForeignKey(p => p.DerivedFromSourceSetId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.SetNull);

            e.HasOne(p => p.DerivedFromPhoto)
                .WithMany()
                .HasForeignKey(p => p.DerivedFromPhotoId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<PhotoCalibration>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.PhotoId).IsRequired();
            e.Property(x => x.FocalLengthMm).IsRequired();
            e.Property(x => x.ApertureMm).IsRequired();
            e.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);
            // The unique index allows at most one calibration per photo.
            e.HasIndex(x => x.PhotoId).IsUnique();

            // NoAction leaves the database to reject deleting a photo that still has a
            // calibration; the calibration row has to be removed before or together with the
            // photo.
            e.HasOne<Photo>()
                .WithMany()
                .HasForeignKey(x => x.PhotoId)
                .OnDelete(DeleteBehavior.NoAction);
        });

        modelBuilder.Entity<SourceSet>(e =>
        {
            e.HasKey(x => x.Id);
            // Enums stored as text keep their names, so renaming an enum member breaks reading
            // rows already written with the old name.
            e.Property(x => x.Mode).HasConversion<string>().HasMaxLength(40);
            e.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);
            e.HasIndex(x => new { x.SessionId, x.CreatedAt });

            // NoAction on both the result link and the member photos means a photo still
            // referenced by a source set cannot be deleted until that source set is removed or its
            // links are cleared.
            e.HasOne(s => s.ResultPhoto)
                .WithMany()
                .HasForeignKey(s => s.ResultPhotoId)
                .OnDelete(DeleteBehavior.NoAction);

            e.HasMany(s => s.Photos)
                .WithOne()
                .HasForeignKey(p => p.SourceSetId)
                .OnDelete(DeleteBehavior.NoAction);
        });

        modelBuilder.Entity<MakingOfPost>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Title).IsRequired().HasMaxLength(200);
            e.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);
            e.HasMany(p => p.Comments)
                .WithOne()
                .HasForeignKey(c => c.PostId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<MakingOfComment>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);
        });

        modelBuilder.Entity<AcquisitionBook>(e =>
        {
            // The session id is the key, so each session has at most one acquisition book; the
            // unique index on the same column adds no further rule.
            e.HasKey(x => x.SessionId);
            e.Property(x => x.BlocksJson).HasColumnType("json");
            e.Property(x => x.UpdatedAt).HasConversion(dateTimeOffsetConverter);
            e.HasIndex(x => x.SessionId).IsUnique();
        });

        modelBuilder.Entity<Sequence>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Name).IsRequired().HasMaxLength(200);
            e.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);
            e.HasMany(s => s.Items)
                .WithOne()
                .HasForeignKey(i => i.SequenceId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasMany(s => s.AutofocusSnapshots)
                .WithOne()
                .HasForeignKey(i => i.SequenceId)
                .OnDelete(DeleteBehavior.Cascade);
            // This relationship is configured again from the SequenceVariable side below; both
            // sides must keep the same key and delete behaviour or the model becomes
            // contradictory.
            e.HasMany(s => s.Variables)
                .WithOne(v => v.Sequence)
                .HasForeignKey(v => v.SequenceId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasOne(s => s.SessionKind)
                .WithMany()
                .HasForeignKey(s => s.SessionKindId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<SequenceVariable>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Name).IsRequired().HasMaxLength(100);
            e.Property(x => x.Scope).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.Type).IsRequired().HasMaxLength(40);
            e.Property(x => x.Description).HasMaxLength(500);
            e.HasOne(v => v.Sequence)
                .WithMany(s => s.Variables)
                .HasForeignKey(v => v.SequenceId)
                .OnDelete(DeleteBehavior.Cascade);
            // Variable names are unique within one sequence but may repeat across sequences.
            e.HasIndex(v => new { v.SequenceId, v.Name })
                .IsUnique();
        });

        modelBuilder.Entity<SequenceItemBinding>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Direction).HasConversion<string>().HasMaxLength(10);
            e.Property(x => x.ParameterName).IsRequired().HasMaxLength(100);
            e.HasOne(b => b.SequenceItem)
                .WithMany(i => i.Bindings)
                .HasForeignKey(b => b.SequenceItemId)
                .OnDelete(DeleteBehavior.Cascade);
            // Restrict stops deleting a variable that any binding still uses; the bindings have to
            // be removed or repointed first.
            e.HasOne(b => b.Variable)
                .WithMany()
                .HasForeignKey(b => b.VariableId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.Restrict);
            // Each item can bind a given parameter only once in each direction.
            e.HasIndex(b => new { b.SequenceItemId, b.Direction, b.ParameterName })
                .IsUnique();
            e.HasIndex(b => b.VariableId);
        });

        modelBuilder.Entity<SequenceItem>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Type).IsRequired().HasMaxLength(60);
            e.Property(x => x.StopBehavior).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.Notes).HasMaxLength(2000);
            e.HasOne(i => i.Telescope)
                .WithMany()
                .HasForeignKey(i => i.TelescopeId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.SetNull);
            e.HasOne(i => i.Camera)
                .WithMany()
                .HasForeignKey(i => i.CameraId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<SequenceExecution>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.StartedAt).HasConversion(dateTimeOffsetConverter);
            e.Property(x => x.CompletedAt).HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.Status).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.SequenceName).IsRequired().HasMaxLength(200);
            // No delete behaviour is set here, so EF's default applies to this optional link and
            // to item records; removing a sequence or an execution may depend on how those
            // defaults behave in the database.
            e.HasOne(c => c.Sequence)
                .WithMany()
                .HasForeignKey(c => c.SequenceId)
                .IsRequired(false);
            e.HasMany(c => c.ItemRecords)
                .WithOne()
                .HasForeignKey(r => r.ExecutionId);
        });

        modelBuilder.Entity<SequenceItemExecutionRecord>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.StartedAt).HasConversion(dateTimeOffsetConverter);
            e.Property(x => x.CompletedAt).HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.Status).HasConversion<string>().HasMaxLength(20);
            
            // Records outlive the deleted item with a null item id, keeping run history intact.
            e.HasOne(r => r.SequenceItem)
                .WithMany()
                .HasForeignKey(r => r.SequenceItemId)
                .OnDelete(DeleteBehavior.SetNull)
                .IsRequired(false);
        });

        modelBuilder.Entity<SequenceAutofocusSnapshot>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.CapturedAt).HasConversion(dateTimeOffsetConverter);
            e.Property(x => x.Source).HasConversion<string>().HasMaxLength(20);

            e.HasOne(x => x.Sequence)
                .WithMany(s => s.AutofocusSnapshots)
                .HasForeignKey(x => x.SequenceId)
                .OnDelete(DeleteBehavior.Cascade);
            // Deleting a sequence item removes the autofocus snapshots tied to it, while deleting
            // an execution only detaches them.
            e.HasOne(x => x.SequenceItem)
                .WithMany()
                .HasForeignKey(x => x.SequenceItemId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.SequenceExecution)
                .WithMany()
                .HasForeignKey(x => x.SequenceExecutionId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.SetNull);
            e.HasOne(x => x.Telescope)
                .WithMany()
                .HasForeignKey(x => x.TelescopeId)
                .OnDelete(DeleteBehavior.SetNull);
            e.HasOne(x => x.Camera)
                .WithMany()
                .HasForeignKey(x => x.CameraId)
                .OnDelete(DeleteBehavior.SetNull);

            // These indexes serve lookups of snapshots by equipment pair or by execution, ordered
            // by capture time.
            e.HasIndex(x => new { x.TelescopeId, x.CameraId, x.CapturedAt });
            e.HasIndex(x => new { x.SequenceExecutionId, x.CapturedAt });
        });

        modelBuilder.Entity<SequenceTarget>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Name).IsRequired().HasMaxLength(200);
            
            e.HasOne(t => t.SpaceObject)
                .WithMany()
                .HasForeignKey(t => t.SpaceObjectId)
                .OnDelete(DeleteBehavior.SetNull)
                .IsRequired(false);
                
            e.HasOne(t => t.Session)
                .WithMany()
                .HasForeignKey(t => t.SessionId)
                .OnDelete(DeleteBehavior.SetNull)
                .IsRequired(false);
                
            e.HasOne(t => t.DefaultTelescope)
                .WithMany()
                .HasForeignKey(t => t.DefaultTelescopeId)
                .OnDelete(DeleteBehavior.SetNull)
                .IsRequired(false);
                
            e.HasOne(t => t.DefaultCamera)
                .WithMany()
                .HasForeignKey(t => t.DefaultCameraId)
                .OnDelete(DeleteBehavior.SetNull)
                .IsRequired(false);
        });

        modelBuilder.Entity<TargetSurveyItem>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Status).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.LockedAt).HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.LastAssessedAt).HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.NextSessionDate).HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);
            e.Property(x => x.UpdatedAt).HasConversion(dateTimeOffsetConverter);

            // Precision is (total digits, decimals): for example (6, 3) allows values up to
            // 999.999 and (5, 2) up to 999.99.
            e.Property(x => x.XpixSizeMicrons).HasPrecision(6, 3);
            e.Property(x => x.YpixSizeMicrons).HasPrecision(6, 3);
            e.Property(x => x.FrameAngle).HasPrecision(5, 2);
            e.Property(x => x.RotationAngle).HasPrecision(5, 2);
            e.Property(x => x.FocalLengthMm).HasPrecision(7, 1);
            e.Property(x => x.ApertureMm).HasPrecision(6, 1);
            e.Property(x => x.MinExposureSeconds).HasPrecision(7, 1);
            e.Property(x => x.MaxExposureSeconds).HasPrecision(7, 1);
            e.Property(x => x.TotalHoursNeeded).HasPrecision(6, 2);
            e.Property(x => x.TotalHoursCollected).HasPrecision(6, 2);

            e.HasOne(t => t.BestPhoto)
                .WithMany()
                .HasForeignKey(t => t.BestPhotoId)
                .OnDelete(DeleteBehavior.SetNull)
                .IsRequired(false);

            e.HasIndex(x => x.Status);
        });

        modelBuilder.Entity<RemoteInstallation>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.DisplayName).IsRequired().HasMaxLength(120);
            // Only a digest from HashApiKey belongs here; the unique index lets an installation be
            // found by hashing the presented key and matching exactly.
            e.Property(x => x.ApiKeyHash).IsRequired().HasMaxLength(128);
            e.HasIndex(x => x.ApiKeyHash).IsUnique();
        });

        modelBuilder.Entity<CollaborationProject>(e =>
        {
            e.HasKey(x => x.Id);
            // The project key must be unique across all projects.
            e.Property(x => x.AstroKey).IsRequired().HasMaxLength(64);
            e.HasIndex(x => x.AstroKey).IsUnique();
            e.Property(x => x.ProjectName).IsRequired().HasMaxLength(200);
            e.Property(x => x.HostDisplayName).HasMaxLength(120);
            e.Property(x => x.RadiusPreset).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.Status).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.AccessMode).HasConversion<string>().HasMaxLength(30);
            e.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);
            e.Property(x => x.ExpiresAt).HasConversion(nullableDateTimeOffsetConverter);
            e.HasOne(x => x.TargetSpaceObject)
                .WithMany()
                .HasForeignKey(x => x.TargetSpaceObjectId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.SetNull);
            e.HasOne(x => x.HostTelescope)
                .WithMany()
                .HasForeignKey(x => x.HostTelescopeId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.SetNull);
            e.HasIndex(x => x.Status);
        });

        modelBuilder.Entity<Collaborator>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.DisplayName).IsRequired().HasMaxLength(120);
            e.Property(x => x.Kind).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.ContributorType).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.RemoteInstallationId).HasMaxLength(64);
            e.Property(x => x.ReturnToken).HasMaxLength(64);
            // Return tokens must be unique; in SQLite a unique index still allows any number of
            // null rows, so collaborators without a token do not conflict.
            e.HasIndex(x => x.ReturnToken).IsUnique();
            e.Property(x => x.JoinedAt).HasConversion(dateTimeOffsetConverter);
            e.Property(x => x.LastContributedAt).HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.ApplicationStatus).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.ApplicationSubmittedAt).HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.ApplicationReviewedAt).HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.ApplicationDeclineReason).HasMaxLength(2000);
            e.Property(x => x.SubmissionStatus).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.SubmittedAt).HasConversion(nullableDateTimeOffsetConverter);
            // Deleting a project removes its collaborators, which then removes their linked
            // sessions and application frames.
            e.HasOne(x => x.CollaborationProject)
                .WithMany(p => p.Collaborators)
                .HasForeignKey(x => x.CollaborationProjectId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.ContributorTelescope)
                .WithMany()
                .HasForeignKey(x => x.ContributorTelescopeId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.SetNull);
            e.HasIndex(x => x.CollaborationProjectId);
        });

        modelBuilder.Entity<CollaborationSession>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Type).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.LinkedAt).HasConversion(dateTimeOffsetConverter);
            e.HasOne(x => x.CollaborationProject)
                .WithMany()
                .HasForeignKey(x => x.CollaborationProjectId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.Collaborator)
                .WithMany()
                .HasForeignKey(x => x.CollaboratorId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.Session)
                .WithMany()
                .HasForeignKey(x => x.SessionId)
                .OnDelete(DeleteBehavior.Cascade);
            // A session can be linked to a given project only once.
            e.HasIndex(x => new { x.CollaborationProjectId, x.SessionId }).IsUnique();
            e.HasIndex(x => new { x.CollaborationProjectId, x.Type });
            e.HasIndex(x => x.CollaboratorId);
        });

        modelBuilder.Entity<CollaborationApplicationRequirement>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Type).HasConversion<string>().HasMaxLength(20);
            // Only one requirement may exist for each combination of project, type and session
            // type.
            e.HasIndex(x => new { x.CollaborationProjectId, x.Type, x.SessionTypeId }).IsUnique();
        });

        modelBuilder.Entity<CollaborationApplicationFrame>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.DeclaredFileName).IsRequired().HasMaxLength(400);
            e.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);
            e.HasOne(x => x.Collaborator)
                .WithMany(c => c.ApplicationFrames)
                .HasForeignKey(x => x.CollaboratorId)
                .OnDelete(DeleteBehavior.Cascade);
            // Removing a requirement removes the frames submitted against it.
            e.HasOne(x => x.Requirement)
                .WithMany()
                .HasForeignKey(x => x.RequirementId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.Photo)
                .WithMany()
                .HasForeignKey(x => x.PhotoId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.SetNull);
            e.HasIndex(x => x.CollaboratorId);
        });

        modelBuilder.Entity<UploadBatch>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Status).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);
            e.Property(x => x.LastActivityAt).HasConversion(dateTimeOffsetConverter);
            e.Property(x => x.ExpiresAt).HasConversion(dateTimeOffsetConverter);
            e.Property(x => x.CollaboratorKind).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.CollaboratorDisplayName).HasMaxLength(120);
            e.Property(x => x.CollaboratorTelescopeName).HasMaxLength(200);
            e.Property(x => x.RemoteInstallationId).HasMaxLength(64);
            e.HasIndex(x => x.Status);
            e.HasIndex(x => x.CollaborationProjectId);
        });

        modelBuilder.Entity<WorkTask>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Type).IsRequired().HasMaxLength(60);
            e.Property(x => x.Status).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.Title).IsRequired().HasMaxLength(300);
            e.Property(x => x.ProgressMessage).HasMaxLength(500);
            e.Property(x => x.CorrelationId).HasMaxLength(100);
            e.Property(x => x.Lane).HasMaxLength(40);
            e.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);
            e.Property(x => x.StartedAt).HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.CompletedAt).HasConversion(nullableDateTimeOffsetConverter);
            e.HasIndex(x => x.Status);
            // This index supports finding tasks of one type by correlation id; it is not unique,
            // so duplicates are allowed.
            e.HasIndex(x => new { x.Type, x.CorrelationId });
            e.HasIndex(x => x.CreatedAt);
        });

        modelBuilder.Entity<SubscriberOutbox>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Status).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);
            e.Property(x => x.LastAttemptAt).HasConversion(nullableDateTimeOffsetConverter);
            e.HasIndex(x => x.Status);
            e.HasIndex(x => x.CreatedAt);
        });
    }

    /// <summary>
    /// API keys are secrets: never persist the presented key, only a SHA-256 digest.
    /// </summary>
    public static string? HashApiKey(string? rawKey)
    {
        // Null or empty keys map to null rather than to the digest of an empty string, so a
        // missing key never produces a lookup value; callers must treat null as "no key".
        if (string.IsNullOrEmpty(rawKey)) return null;
        // UTF-8 is fixed so the same key always yields the same bytes and therefore the same
        // digest, which is what lets the stored hash be matched by equality through the unique
        // ApiKeyHash index.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(rawKey));
        // A SHA-256 digest is 32 bytes, which Base64 encodes as 44 characters, well inside the
        // 128-character limit on ApiKeyHash.
        return Convert.ToBase64String(bytes);
    }
}
