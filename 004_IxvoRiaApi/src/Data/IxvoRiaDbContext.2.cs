using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Models.Procedures;
using IxvoRia.Api.Models.Sequencing;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Data;

public partial class IxvoRiaDbContext : DbContext
{
    /// <summary>
    /// The nullable converter must be built separately, because a converter over DateTimeOffset
    /// cannot be applied to DateTimeOffset? properties. Every property mapped to a converter is
    /// stored as TEXT. Comparisons in SQL are therefore string comparisons, not time comparisons.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The base configuration runs first so that every mapping below overrides it and not the
        // other way round.
        base.OnModelCreating(modelBuilder);

        // DateTimeOffset stored as ISO 8601 strings in SQLite (required for ORDER BY to work correctly)
        var dateTimeOffsetConverter = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<DateTimeOffset, string>(
            v => v.ToString("O"),
            v => DateTimeOffset.Parse(v));
        // A null value stays null in both directions, so an empty column never reaches
        // DateTimeOffset.Parse.
        var nullableDateTimeOffsetConverter = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<DateTimeOffset?, string?>(
            v => v.HasValue ? v.Value.ToString("O") : null,
            v => v != null ? DateTimeOffset.Parse(v) : null);

        // SpaceObject configuration
        modelBuilder.Entity<SpaceObject>(entity =>
        {
            entity.HasKey(e => e.Id);
            // The "O" round-trip format keeps the full offset and the sub-second digits, so the
            // parsed value equals the saved one. Text order matches time order only when the
            // stored values share one offset, such as UTC. A +02:00 value can sort after a later
            // UTC value because the offset is not applied.
            entity.Property(e => e.AddedDate).HasConversion(dateTimeOffsetConverter);
            entity.Property(e => e.ModifiedDate).HasConversion(dateTimeOffsetConverter);
        });

        // UploadBatch configuration
        modelBuilder.Entity<UploadBatch>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.Property(e => e.CreatedAt).HasConversion(dateTimeOffsetConverter);
        });

        // UploadFile configuration
        modelBuilder.Entity<UploadFile>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.Property(e => e.FileName).IsRequired().HasMaxLength(500);
            // Enum values are stored by name, not by number. Renaming an enum member therefore
            // breaks reads of existing rows, and a member name longer than 20 characters will not
            // fit the column.
            entity.Property(e => e.Status)
                .HasConversion<string>()
                .HasMaxLength(20);
            entity.Property(e => e.TusFileId).HasMaxLength(100);

            // Deleting a batch deletes its files along with it.
            entity.HasOne(e => e.UploadBatch)
                .WithMany(b => b.Files)
                .HasForeignKey(e => e.UploadBatchId)
                .OnDelete(DeleteBehavior.Cascade);

            entity.HasIndex(e => e.UploadBatchId);
            // Upload progress is looked up by the tus file id, and this index serves that lookup.
            // It is not unique.
            entity.HasIndex(e => e.TusFileId);
        });

        // WorkTask configuration
        modelBuilder.Entity<WorkTask>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.Property(e => e.CreatedAt).HasConversion(dateTimeOffsetConverter);
            entity.Property(e => e.ModifiedAt).HasConversion(dateTimeOffsetConverter);
        });

        // CollaborationProject configuration
        modelBuilder.Entity<CollaborationProject>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.Property(e => e.CreatedByName).HasMaxLength(200);
            entity.Property(e => e.IconFileName).HasMaxLength(500);
            entity.Property(e => e.CreatedAt).HasConversion(dateTimeOffsetConverter);
            entity.Property(e => e.ModifiedAt).HasConversion(dateTimeOffsetConverter);
        });

        // Collaborator configuration
        modelBuilder.Entity<Collaborator>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.Property(e => e.Name).IsRequired().HasMaxLength(200);
            // The fingerprint is capped at 64 characters. The composite unique index below lets
            // the same key be added only once per collaboration project, while the same key may
            // still appear in other projects.
            entity.Property(e => e.PublicKeyFingerprint).IsRequired().HasMaxLength(64);
            entity.Property(e => e.Email).HasMaxLength(320);
            entity.Property(e => e.Note).HasMaxLength(4000);
            entity.Property(e => e.TunnelDomain).HasMaxLength(255);
            entity.Property(e => e.TunnelCloudflareToken).HasMaxLength(2000);
            entity.Property(e => e.Status).IsRequired().HasMaxLength(20);
            entity.Property(e => e.CreatedAt).HasConversion(dateTimeOffsetConverter);
            entity.Property(e => e.ProvisionedAt).HasConversion(nullableDateTimeOffsetConverter);
            entity.HasIndex(e => new { e.CollaborationProjectId, e.PublicKeyFingerprint }).IsUnique();
            // Deleting a channel keeps the collaborator and clears its ChannelId.
            entity.HasOne(e => e.Channel)
                .WithMany()
                .HasForeignKey(e => e.ChannelId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        // CollaborationSession configuration
        modelBuilder.Entity<CollaborationSession>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.Property(e => e.StartedAt).HasConversion(dateTimeOffsetConverter);
            entity.Property(e => e.EndedAt).HasConversion(nullableDateTimeOffsetConverter);
            entity.HasIndex(e => e.CollaborationProjectId);
            entity.HasIndex(e => e.CollaboratorFingerprint);
            // Deleting a stack keeps the session record and clears its StackId.
            entity.HasOne(e => e.Stack)
                .WithMany()
                .HasForeignKey(e => e.StackId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        // CollaborationApplicationRequirement configuration
        modelBuilder.Entity<CollaborationApplicationRequirement>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.Property(e => e.FrameType)
                .HasConversion<string>()
                .HasMaxLength(20);
            // Requirements live and die with their collaboration project.
            entity.HasOne(e => e.CollaborationProject)
                .WithMany(p => p.ApplicationRequirements)
                .HasForeignKey(e => e.CollaborationProjectId)
                .OnDelete(DeleteBehavior.Cascade);
            // Restrict blocks deleting a channel while any requirement still points at it. Such a
            // delete fails instead of clearing the reference.
            entity.HasOne(e => e.Channel)
                .WithMany()
                .HasForeignKey(e => e.ChannelId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.Restrict);
            entity.HasIndex(e => e.CollaborationProjectId);
        });

        // CollaborationApplicationFrame configuration
        modelBuilder.Entity<CollaborationApplicationFrame>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.Property(e => e.FrameType)
                .HasConversion<string>()
                .HasMaxLength(20);
        });

        // JoinedCollaboration configuration
        modelBuilder.Entity<JoinedCollaboration>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.Property(e => e.StudioName).IsRequired().HasMaxLength(200);
            entity.Property(e => e.IconFileName).HasMaxLength(500);
            entity.Property(e => e.AccessMode).IsRequired().HasMaxLength(20);
            entity.Property(e => e.ReconnectMode).IsRequired().HasMaxLength(20);
            entity.Property(e => e.Status).IsRequired().HasMaxLength(20);
            // Required only means not null. No length limit is set on this column.
            entity.Property(e => e.PrivateKeyMaterial).IsRequired();
            entity.Property(e => e.CreatedAt).HasConversion(dateTimeOffsetConverter);
            entity.Property(e => e.ModifiedAt).HasConversion(dateTimeOffsetConverter);
            entity.Property(e => e.LastConnectedAt).HasConversion(nullableDateTimeOffsetConverter);
            entity.Property(e => e.LastAttemptedAt).HasConversion(nullableDateTimeOffsetConverter);
            entity.Property(e => e.LastCollaboratorConfigurationAt).HasConversion(nullableDateTimeOffsetConverter);
            entity.Property(e => e.NextAttemptAt).HasConversion(nullableDateTimeOffsetConverter);
        });

        // JoinedCollaborationScopeItem configuration
        modelBuilder.Entity<JoinedCollaborationScopeItem>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.Property(e => e.Kind).IsRequired().HasMaxLength(20);
            entity.HasOne(e => e.JoinedCollaboration)
                .WithMany(p => p.ScopeItems)
                .HasForeignKey(e => e.JoinedCollaborationId)
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasIndex(e => e.JoinedCollaborationId);
        });

        // CollaborationAutoUploadLog configuration
        modelBuilder.Entity<CollaborationAutoUploadLog>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.Property(e => e.CreatedAt).HasConversion(dateTimeOffsetConverter);
            // This index supports the check of whether a given photo has already been logged for a
            // given membership. It does not prevent duplicate log rows.
            entity.HasIndex(e => new { e.PhotoId, e.CollaborationProjectMembershipId });
        });

        // CollaborationExternalStateMap configuration
        modelBuilder.Entity<CollaborationExternalStateMap>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.Property(e => e.EntityType).IsRequired().HasMaxLength(80);
            entity.Property(e => e.EntityLocalKey).IsRequired().HasMaxLength(500);
            // The limit of 36 fits a hyphenated GUID string.
            entity.Property(e => e.ExternalEntityId).IsRequired().HasMaxLength(36);
            entity.Property(e => e.FirstSharedLocalHash).HasMaxLength(128);
            entity.Property(e => e.LastSharedLocalHash).HasMaxLength(128);
            entity.Property(e => e.LastStatus).IsRequired().HasMaxLength(20);
            entity.Property(e => e.CreatedAt).HasConversion(dateTimeOffsetConverter);
            entity.Property(e => e.ModifiedAt).HasConversion(dateTimeOffsetConverter);
            entity.Property(e => e.LastSyncedAt).HasConversion(nullableDateTimeOffsetConverter);
            entity.HasIndex(e => e.JoinedCollaborationId);
            // Each local entity maps to at most one external state row per joined collaboration. A
            // second share of the same type and key must update the existing row rather than
            // insert a new one. The single-column index above duplicates the leading column of
            // this one.
            entity.HasIndex(e => new { e.JoinedCollaborationId, e.EntityType, e.EntityLocalKey }).IsUnique();
            // Removing the joined collaboration removes all of its state maps.
            entity.HasOne(e => e.JoinedCollaboration)
                .WithMany()
                .HasForeignKey(e => e.JoinedCollaborationId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // TelescopeController configuration
        modelBuilder.Entity<TelescopeController>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.Property(e => e.CreatedAt).HasConversion(dateTimeOffsetConverter);
            entity.Property(e => e.ModifiedAt).HasConversion(dateTimeOffsetConverter);
        });

        // Telescope configuration
        modelBuilder.Entity<Telescope>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.ToTable(tableBuilder =>
            {
                // Both optics values must be strictly positive, so zero is rejected as well as
                // negative values.
                tableBuilder.HasCheckConstraint("CK_Telescope_FocalLength", "FocalLength > 0");
                tableBuilder.HasCheckConstraint("CK_Telescope_FocalRatio", "FocalRatio > 0");
            });
            entity.Property(e => e.CreatedAt).HasConversion(dateTimeOffsetConverter);
            entity.Property(e => e.ModifiedAt).HasConversion(dateTimeOffsetConverter);
        });

        // TelescopeProcedure configuration
        modelBuilder.Entity<TelescopeProcedure>(entity =>
        {
            entity.HasKey(e => e.Id);
            // Within one telescope no two procedures may share a SortIndex. Reordering therefore
            // has to avoid a temporary collision, for example by moving one row to a free index
            // first.
            entity.HasIndex(e => new { e.TelescopeId, e.SortIndex }).IsUnique();
            entity.Property(e => e.CreatedAtUtc).HasConversion(dateTimeOffsetConverter);
            entity.Property(e => e.UpdatedAtUtc).HasConversion(dateTimeOffsetConverter);
        });

        // Session configuration
        modelBuilder.Entity<Session>(entity =>
        {
            entity.HasKey(s => s.Id);
            entity.Property(s => s.CreatedAt).HasConversion(dateTimeOffsetConverter);
            entity.HasOne(s => s.Telescope)
                .WithMany()
                .HasForeignKey(s => s.TelescopeId)
                .OnDelete(DeleteBehavior.SetNull);
            // NoAction leaves the database to reject deleting a device that sessions still
            // reference. The reference is never cleared automatically.
            entity.HasOne(s => s.OriginatingDevice)
                .WithMany()
                .HasForeignKey(s => s.OriginatingDeviceId)
                .OnDelete(DeleteBehavior.NoAction);
        });

        // PhotoBucket configuration
        modelBuilder.Entity<PhotoBucket>(entity =>
        {
            entity.HasKey(b => b.Id);
            entity.HasIndex(b => b.SortOrder);
            entity.Property(b => b.CreatedAt).HasConversion(dateTimeOffsetConverter);
        });

        // Photo configuration
        modelBuilder.Entity<Photo>(entity =>
        {
            entity.HasKey(p => p.Id);
            entity.HasIndex(p => p.PhotoBucketId);
            entity.HasIndex(p => p.Gid);
            entity.Property(e => e.CapturedAt).HasConversion(dateTimeOffsetConverter);
            // Deleting a bucket keeps its photos and only clears PhotoBucketId.
            entity.HasOne(p => p.PhotoBucket)
                .WithMany(b => b.Photos)
                .HasForeignKey(p => p.PhotoBucketId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.SetNull);
            // This relation refers back to the same table. SetNull means deleting a reference
            // photo leaves the photos that used it in place.
            entity.HasOne(p => p.FilterReferencePhoto)
                .WithMany()
                .HasForeignKey(p => p.FilterReferencePhotoId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.SetNull);
            entity.HasOne(p => p.CollaborationProject)
                .WithMany()
                .HasForeignKey(p => p.CollaborationProjectId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.SetNull);
        });

        // PhotoMetadata configuration (per-photo extended camera/optics/observation data)
        modelBuilder.Entity<PhotoMetadata>(entity =>
        {
            entity.HasKey(m => m.Id);
            // The unique index on PhotoId makes the relation one-to-one, so a photo has at most
            // one metadata row.
            entity.HasIndex(m => m.PhotoId).IsUnique();
            entity.Property(m => m.Filter).HasMaxLength(100);
            entity.Property(m => m.BayerPattern).HasMaxLength(16);
            entity.Property(m => m.CameraModel).HasMaxLength(200);
            // The metadata row is removed together with its photo.
            entity.HasOne(m => m.Photo)
                .WithOne(p => p.Metadata)
                .HasForeignKey<PhotoMetadata>(m => m.PhotoId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // PhotoShare configuration
        modelBuilder.Entity<PhotoShare>(entity =>
        {
            entity.HasKey(s => s.Id);
            entity.HasIndex(s => s.Code).IsUnique();
            entity.Property(s => s.CreatedAt).HasConversion(dateTimeOffsetConverter);
        });

        // Stack configuration
        modelBuilder.Entity<Stack>(entity =>
        {
            entity.HasKey(s => s.Id);
            // Number is indexed but not unique, so two stacks can share a number.
            entity.HasIndex(s => s.Number);
            entity.Property(s => s.CreatedAt).HasConversion(dateTimeOffsetConverter);
            entity.HasOne(s => s.FilterReferencePhoto)
                .WithMany()
                .HasForeignKey(s => s.FilterReferencePhotoId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.SetNull);
        });

        // SessionBiasAssignment configuration
        modelBuilder.Entity<SessionBiasAssignment>(entity =>
        {
            entity.HasKey(e => e.Id);
            // A session holds at most one assignment per frame type. The same rule applies per
            // stack below.
            entity.HasIndex(e => new { e.SessionId, e.FrameType }).IsUnique();
            entity.Property(e => e.FrameType).HasConversion<string>().HasMaxLength(20);
        });

        // StackBiasAssignment configuration
        modelBuilder.Entity<StackBiasAssignment>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.HasIndex(e => new { e.StackId, e.FrameType }).IsUnique();
            entity.Property(e => e.FrameType).HasConversion<string>().HasMaxLength(20);
        });

        // StackLightEntry configuration
        modelBuilder.Entity<StackLightEntry>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.HasIndex(e => e.StackId);
        });

        // StackLightEntryPhoto configuration
        modelBuilder.Entity<StackLightEntryPhoto>(entity =>
        {
            entity.HasKey(e => e.Id);
            // A photo can be linked to a given light entry only once. Deleting either the entry or
            // the photo removes the link.
            entity.HasIndex(e => new { e.StackLightEntryId, e.StackPhotoId }).IsUnique();
            entity.HasOne(e => e.StackLightEntry)
                .WithMany()
                .HasForeignKey(e => e.StackLightEntryId)
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(e => e.StackPhoto)
                .WithMany()
                .HasForeignKey(e => e.StackPhotoId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // LicenseInfo configuration
        modelBuilder.Entity<LicenseInfo>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.Property(e => e.CreatedAt).HasConversion(dateTimeOffsetConverter);
        });

        // UserSettings configuration
        modelBuilder.Entity<UserSettings>(entity =>
        {
            entity.HasKey(s => s.Id);
            // Each telescope has at most one settings row, and that row is deleted with the
            // telescope.
            entity.HasIndex(s => s.TelescopeId).IsUnique();
            entity.HasOne(s => s.Telescope)
                .WithMany()
                .HasForeignKey(s => s.TelescopeId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // ProcessedPhoto configuration
        modelBuilder.Entity<ProcessedPhoto>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.Property(e => e.CreatedAt).HasConversion(dateTimeOffsetConverter);
        });

        // ProcessedPhotoRun configuration
        modelBuilder.Entity<ProcessedPhotoRun>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.HasIndex(e => e.ProcessedPhotoId);
            entity.Property(e => e.CreatedAt).HasConversion(dateTimeOffsetConverter);
        });

        // ProcessedPhotoShare configuration
        modelBuilder.Entity<ProcessedPhotoShare>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.HasIndex(e => e.Code).IsUnique();
            entity.HasIndex(e => e.ProcessedPhotoId);
            entity.Property(e => e.CreatedAt).HasConversion(dateTimeOffsetConverter);
            // Share codes are unique across all processed photos, and a photo's shares disappear
            // with it.
            entity.HasOne(e => e.ProcessedPhoto)
                .WithMany()
                .HasForeignKey(e => e.ProcessedPhotoId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Channel configuration
        modelBuilder.Entity<Channel>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.Property(e => e.Name).IsRequired().HasMaxLength(200);
            entity.Property(e => e.Code).IsRequired().HasMaxLength(100);
            entity.Property(e => e.ContentType).IsRequired().HasMaxLength(100);
            // The JSON columns are the stored form. The parsed objects on the two ignored
            // properties below are not mapped, so they must be serialised into these strings
            // before saving.
            entity.Property(e => e.MetadataCompatibilityPolicyJson).IsRequired();
            entity.Property(e => e.CalibrationStrategyJson).IsRequired();
            entity.HasIndex(e => e.Code).IsUnique();
            // The controller is optional. Deleting a controller that channels still reference is
            // left to the database, which rejects it.
            entity.HasOne(e => e.TelescopeController)
                .WithMany()
                .HasForeignKey(e => e.TelescopeControllerId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.NoAction);
            entity.Ignore(e => e.MetadataCompatibilityPolicy);
            entity.Ignore(e => e.CalibrationStrategy);
        });

        // TelescopeFilterMapping configuration
        modelBuilder.Entity<TelescopeFilterMapping>(entity =>
        {
            entity.HasKey(m => m.Id);
            // A raw filter value such as a header string maps to a single channel per telescope.
            entity.HasIndex(m => new { m.TelescopeId, m.SourceValue }).IsUnique();
            // A channel used by any mapping cannot be deleted through this relation.
            entity.HasOne(m => m.Channel)
                .WithMany()
                .HasForeignKey(m => m.ChannelId)
                .OnDelete(DeleteBehavior.NoAction);
        });

        // ImagingProject configuration
        modelBuilder.Entity<ImagingProject>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.Property(e => e.Name).IsRequired().HasMaxLength(200);
            entity.Property(e => e.Code).IsRequired().HasMaxLength(100);
            entity.Property(e => e.PrimaryObjectName).IsRequired().HasMaxLength(200);
            entity.Property(e => e.PrimaryObjectType).IsRequired().HasMaxLength(50);
            entity.Property(e => e.State).IsRequired().HasMaxLength(20);
            entity.Property(e => e.IconFileName).HasMaxLength(500);
            // Priority is stored as its integer value, so reordering or renumbering enum members
            // changes the meaning of existing rows.
            entity.Property(e => e.Priority).HasConversion<int?>();
            entity.Property(e => e.CreatedAt).HasConversion(dateTimeOffsetConverter);
            entity.Property(e => e.ModifiedAt).HasConversion(dateTimeOffsetConverter);
            entity.Property(e => e.ArchivedAt).HasConversion(nullableDateTimeOffsetConverter);
            entity.HasIndex(e => e.Code).IsUnique();
            // Coordinates come as a pair: either both RA and Dec are set or neither is. Setting
            // only one fails on save.
            entity.HasCheckConstraint(
                "CK_ImagingProject_TargetCoordinates_Pair",
                "(TargetRaDegrees IS NULL AND TargetDecDegrees IS NULL) OR (TargetRaDegrees IS NOT NULL AND TargetDecDegrees IS NOT NULL)");
        });

        // ProjectTarget configuration
        modelBuilder.Entity<ProjectTarget>(entity =>
        {
            entity.ToTable(tableBuilder =>
            {
                // The kind decides the other columns. A Single target has no panel settings. A
                // Mosaic target has both panel settings and HasLayout = 0. A MosaicWithLayout
                // target has both panel settings and HasLayout = 1. Any other kind string matches
                // no branch and is rejected, so the kind and these fields must be changed together
                // in one save.
                tableBuilder.HasCheckConstraint(
                    "CK_ProjectTarget_Kind_Consistency",
                    "(ProjectTargetKind = 'Single' AND IntentionOncePerPanel IS NULL AND PanelOverlapPercent IS NULL AND HasLayout = 0) OR (ProjectTargetKind = 'Mosaic' AND IntentionOncePerPanel IS NOT NULL AND PanelOverlapPercent IS NOT NULL AND HasLayout = 0) OR (ProjectTargetKind = 'MosaicWithLayout' AND IntentionOncePerPanel IS NOT NULL AND PanelOverlapPercent IS NOT NULL AND HasLayout = 1)");
            });
            entity.HasKey(e => e.Id);
            entity.Property(e => e.Number).IsRequired();
            entity.Property(e => e.ObjectName).IsRequired().HasMaxLength(200);
            entity.Property(e => e.ObjectType).IsRequired().HasMaxLength(50);
            entity.Property(e => e.ObjectCatalogsJson).IsRequired();
            entity.Property(e => e.State).IsRequired().HasMaxLength(20);
            entity.Property(e => e.ProjectTargetKind).IsRequired().HasMaxLength(20);
            entity.Property(e => e.CreatedAt).HasConversion(dateTimeOffsetConverter);
            entity.Property(e => e.ModifiedAt).HasConversion(dateTimeOffsetConverter);
            entity.Property(e => e.ArchivedAt).HasConversion(nullableDateTimeOffsetConverter);
            entity.HasOne(e => e.ImagingProject)
                .WithMany(p => p.Targets)
                .HasForeignKey(e => e.ImagingProjectId)
                .OnDelete(DeleteBehavior.Cascade);
            // Target numbers are unique within a project only. Another project may reuse the same
            // numbers.
            entity.HasIndex(e => new { e.ImagingProjectId, e.Number }).IsUnique();
        });

        // ProjectMosaicPanel configuration
        modelBuilder.Entity<ProjectMosaicPanel>(entity =>
        {
            // Only these three state names are accepted, and the match is case-sensitive.
            entity.ToTable(tableBuilder => tableBuilder.HasCheckConstraint("CK_ProjectMosaicPanel_State", "State IN ('Unknown', 'Uncaptured', 'Captured')"));
            entity.HasKey(e => e.Id);
            entity.Property(e => e.PanelNumber).IsRequired();
            entity.Property(e => e.PanelPositionLabel).IsRequired().HasMaxLength(50);
            entity.Property(e => e.State).IsRequired().HasMaxLength(20);
            entity.HasOne(e => e.ProjectTarget)
                .WithMany(t => t.MosaicPanels)
                .HasForeignKey(e => e.ProjectTargetId)
                .OnDelete(DeleteBehavior.Cascade);
            // Panel numbers are unique within one target.
            entity.HasIndex(e => new { e.ProjectTargetId, e.PanelNumber }).IsUnique();
        });

        // ProjectChannelGoal configuration
        modelBuilder.Entity<ProjectChannelGoal>(ConfigureProjectChannelGoal);

        // ProjectConstraint configuration
        modelBuilder.Entity<ProjectConstraint>(entity =>
        {
            // A null altitude means no horizon limit. Otherwise the altitude must lie in the range
            // -90 to 90 inclusive.
            entity.HasCheckConstraint("CK_ProjectConstraint_HorizonLimit_Altitude", "MinimumAltitudeDegrees IS NULL OR (MinimumAltitudeDegrees >= -90 AND MinimumAltitudeDegrees <= 90)");
            entity.HasKey(e => e.Id);
            entity.HasCheckConstraint("CK_ProjectConstraint_Profile", "Profile IN ('Default', 'Imaging', 'Window', 'Strict')");
            entity.Property(e => e.Profile).IsRequired().HasMaxLength(20);
            entity.HasOne(e => e.ProjectTarget)
                .WithMany(t => t.Constraints)
                .HasForeignKey(e => e.ProjectTargetId)
                .OnDelete(DeleteBehavior.Cascade);
            // A target has at most one constraint row per profile, which allows no more than four
            // rows given the allowed profile names.
            entity.HasIndex(e => new { e.ProjectTargetId, e.Profile }).IsUnique();
        });

        // ProjectTelescopeAssignment configuration
        modelBuilder.Entity<ProjectTelescopeAssignment>(entity =>
        {
            entity.ToTable(tableBuilder =>
            {
                tableBuilder.HasCheckConstraint("CK_ProjectTelescopeAssignment_ActorType", "ActorType IS NULL OR ActorType IN ('NinaDeviceClient', 'WebUiComponent', 'ScriptedDevice')");
                // The format check tests only the length and the hyphen positions (8-4-4-4-12
                // layout, 1-based positions 9, 14, 19 and 24). It does not check that the other
                // characters are hex digits. A GUID formatted with "D" passes, while braces or "N"
                // format fail.
                tableBuilder.HasCheckConstraint("CK_ProjectTelescopeAssignment_RoleProvenance_Format", "RoleConfigurationProvenance IS NULL OR (length(RoleConfigurationProvenance) = 36 AND substr(RoleConfigurationProvenance, 9, 1) = '-' AND substr(RoleConfigurationProvenance, 14, 1) = '-' AND substr(RoleConfigurationProvenance, 19, 1) = '-' AND substr(RoleConfigurationProvenance, 24, 1) = '-')");
            });
            entity.HasKey(e => e.Id);
            entity.Property(e => e.TelescopeFqdn).IsRequired().HasMaxLength(200);
            entity.Property(e => e.ActorType).HasMaxLength(30);
            entity.Property(e => e.CreatedAt).HasConversion(dateTimeOffsetConverter);
            entity.HasOne(e => e.ImagingProject)
                .WithMany(p => p.TelescopeAssignments)
                .HasForeignKey(e => e.ImagingProjectId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // ProjectExecution configuration
        modelBuilder.Entity<ProjectExecution>(entity =>
        {
            // The state and hint values must match the enum names exactly. A new enum member needs
            // this list widened, or saves will fail.
            entity.HasCheckConstraint("CK_ProjectExecution_State", "State IN ('Invalid', 'Valid', 'Ready', 'Paused', 'Blocked', 'Emergency')");
            entity.HasCheckConstraint("CK_ProjectExecution_ResultHint", "ResultHint IN ('Neutral', 'Warning', 'Error')");
            entity.HasKey(e => e.Id);
            entity.Property(e => e.TotalExposureGoal).HasColumnType("REAL");
            entity.Property(e => e.Priority).HasConversion<int?>();
            // New rows default to Invalid with an Error hint until something sets them, so an
            // execution is not considered ready by default.
            entity.Property(e => e.State).IsRequired().HasMaxLength(20).HasDefaultValue(ProjectExecutionState.Invalid.ToString());
            entity.Property(e => e.ResultHint).IsRequired().HasMaxLength(20).HasDefaultValue(ProjectExecutionHint.Error.ToString());
            // CurrentState holds a timestamp despite its name, and it goes through the
            // non-nullable converter.
            entity.Property(e => e.CurrentState).HasConversion(dateTimeOffsetConverter);
            entity.Property(e => e.StartAfter).HasConversion(nullableDateTimeOffsetConverter);
            entity.Property(e => e.EndBefore).HasConversion(nullableDateTimeOffsetConverter);
            entity.Property(e => e.CreatedAt).HasConversion(dateTimeOffsetConverter);
            entity.Property(e => e.ModifiedAt).HasConversion(dateTimeOffsetConverter);
            // A telescope assignment that an execution currently points to cannot be deleted until
            // the reference is cleared.
            entity.HasOne(e => e.ActiveTelescopeAssignment)
                .WithMany()
                .HasForeignKey(e => e.ActiveTelescopeAssignmentId)
                .OnDelete(DeleteBehavior.NoAction);
            entity.HasIndex(e => e.ImagingProjectId);
            entity.HasIndex(e => e.TargetId);
            entity.HasIndex(e => e.ActiveTelescopeAssignmentId);
        });

        // ProjectExecutionGoal configuration
        modelBuilder.Entity<ProjectExecutionGoal>(entity =>
        {
            entity.ToTable(tableBuilder =>
            {
                // Exposure time is limited to 1 to 300 inclusive and count to 1 to 10000. For
                // example, 300 s × 10000 gives at most 3,000,000 s per goal row.
                tableBuilder.HasCheckConstraint("CK_ProjectExecutionGoal_ExposureTime", "ExposureTime >= 1 AND ExposureTime <= 300");
                tableBuilder.HasCheckConstraint("CK_ProjectExecutionGoal_Count", "Count >= 1 AND Count <= 10000");
            });
            entity.HasKey(e => e.Id);
            entity.Property(e => e.ExposureTime).HasColumnType("REAL");
            // Goals are deleted with their execution, and also with their mosaic panel.
            entity.HasOne(e => e.ProjectExecution)
                .WithMany(p => p.ExposureGoals)
                .HasForeignKey(e => e.ProjectExecutionId)
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(e => e.Channel)
                .WithMany()
                .HasForeignKey(e => e.ChannelId)
                .OnDelete(DeleteBehavior.NoAction);
            entity.HasOne(e => e.MosaicPanel)
                .WithMany(p => p.ExecutionGoals)
                .HasForeignKey(e => e.MosaicPanelId)
                .OnDelete(DeleteBehavior.Cascade);
            // Uniqueness includes a REAL value, so 120 and 120.0 count as the same goal while
            // 120.0001 counts as a different one.
            entity.HasIndex(e => new { e.ProjectExecutionId, e.ChannelId, e.ExposureTime }).IsUnique();
        });

        // ProjectCaptureIntent configuration
        modelBuilder.Entity<ProjectCaptureIntent>(entity =>
        {
            entity.ToTable(tableBuilder =>
            {
                tableBuilder.HasCheckConstraint("CK_ProjectCaptureIntent_ExposureTime", "ExposureTime >= 1 AND ExposureTime <= 300");
                // A null actual exposure is allowed before a frame is taken. Once set, it is
                // subject to the same 1 to 300 range as the planned exposure.
                tableBuilder.HasCheckConstraint("CK_ProjectCaptureIntent_ActualExposureTime", "ActualExposureTime IS NULL OR (ActualExposureTime >= 1 AND ActualExposureTime <= 300)");
                tableBuilder.HasCheckConstraint("CK_ProjectCaptureIntent_Usage", "Usage IN ('ContributesToTarget', 'TechnicalOnly')");
                tableBuilder.HasCheckConstraint("CK_ProjectCaptureIntent_FinalVerdict", "FinalVerdict IS NULL OR FinalVerdict IN ('Accepted', 'Warning', 'Rejected')");
                tableBuilder.HasCheckConstraint("CK_ProjectCaptureIntent_QualityVerdict", "QualityVerdict IS NULL OR QualityVerdict IN ('Accepted', 'Warning', 'Rejected')");
            });
            entity.HasKey(e => e.Id);
            entity.Property(e => e.ExposureTime).HasColumnType("REAL");
            entity.Property(e => e.ActualExposureTime).HasColumnType("REAL");
            entity.Property(e => e.Usage).IsRequired().HasMaxLength(30);
            entity.Property(e => e.FilterName).HasMaxLength(100);
            entity.Property(e => e.FinalVerdict).HasMaxLength(20);
            entity.Property(e => e.QualityVerdict).HasMaxLength(20);
            entity.Property(e => e.VerdictReason).HasMaxLength(100);
            entity.Property(e => e.CreatedAt).HasConversion(dateTimeOffsetConverter);
            entity.Property(e => e.ModifiedAt).HasConversion(dateTimeOffsetConverter);
            // No delete rule is given here, so the EF Core default for this relation applies.
            entity.HasOne(e => e.ProjectExecution)
                .WithMany()
                .HasForeignKey(e => e.ProjectExecutionId);
            entity.HasOne(e => e.Channel)
                .WithMany()
                .HasForeignKey(e => e.ChannelId)
                .OnDelete(DeleteBehavior.NoAction);
            // NoAction on metadata and panel means neither can be deleted while intents reference
            // it.
            entity.HasOne(e => e.PhotoMetadata)
                .WithMany()
                .HasForeignKey(e => e.PhotoMetadataId)
                .OnDelete(DeleteBehavior.NoAction);
            entity.HasOne(e => e.MosaicPanel)
                .WithMany()
                .HasForeignKey(e => e.MosaicPanelId)
                .OnDelete(DeleteBehavior.NoAction);
            entity.HasIndex(e => e.ProjectExecutionId);
            // The unique index means one metadata row, and so one photo, feeds at most one capture
            // intent.
            entity.HasIndex(e => e.PhotoMetadataId).IsUnique();
            entity.HasIndex(e => e.ChannelId);
        });

        // ProjectFrameAssessment configuration
        modelBuilder.Entity<ProjectFrameAssessment>(entity =>
        {
            // Every metric may be null when it was not measured. When present it must not be
            // negative, so zero passes.
            entity.HasCheckConstraint("CK_ProjectFrameAssessment_OriginalStars", "OriginalStars IS NULL OR OriginalStars >= 0");
            entity.HasCheckConstraint("CK_ProjectFrameAssessment_ResidualStars", "ResidualStars IS NULL OR ResidualStars >= 0");
            entity.HasCheckConstraint("CK_ProjectFrameAssessment_FwhmRelativeToAuto", "FwhmRelativeToAuto IS NULL OR FwhmRelativeToAuto >= 0");
            entity.HasCheckConstraint("CK_ProjectFrameAssessment_HfrRelativeToAuto", "HfrRelativeToAuto IS NULL OR HfrRelativeToAuto >= 0");
            entity.HasCheckConstraint("CK_ProjectFrameAssessment_EccentricityRelativeToAuto", "EccentricityRelativeToAuto IS NULL OR EccentricityRelativeToAuto >= 0");
            entity.HasCheckConstraint("CK_ProjectFrameAssessment_StarEccentricityRelativeToAuto", "StarEccentricityRelativeToAuto IS NULL OR StarEccentricityRelativeToAuto >= 0");
            entity.HasCheckConstraint("CK_ProjectFrameAssessment_GuideRmsRelativeToAuto", "GuideRmsRelativeToAuto IS NULL OR GuideRmsRelativeToAuto >= 0");
            entity.HasCheckConstraint("CK_ProjectFrameAssessment_SnrRelativeToAuto", "SnrRelativeToAuto IS NULL OR SnrRelativeToAuto >= 0");
            entity.HasCheckConstraint("CK_ProjectFrameAssessment_BackgroundStdDevRelativeToAuto", "BackgroundStdDevRelativeToAuto IS NULL OR BackgroundStdDevRelativeToAuto >= 0");
            entity.HasCheckConstraint("CK_ProjectFrameAssessment_BackgroundMedianRelativeToAuto", "BackgroundMedianRelativeToAuto IS NULL OR BackgroundMedianRelativeToAuto >= 0");
            entity.HasKey(e => e.Id);
            entity.Property(e => e.OriginalStars).HasColumnType("REAL");
            entity.Property(e => e.ResidualStars).HasColumnType("REAL");
            entity.Property(e => e.FwhmRelativeToAuto).HasColumnType("REAL");
            entity.Property(e => e.HfrRelativeToAuto).HasColumnType("REAL");
            entity.Property(e => e.EccentricityRelativeToAuto).HasColumnType("REAL");
            entity.Property(e => e.StarEccentricityRelativeToAuto).HasColumnType("REAL");
            entity.Property(e => e.GuideRmsRelativeToAuto).HasColumnType("REAL");
            entity.Property(e => e.SnrRelativeToAuto).HasColumnType("REAL");
            entity.Property(e => e.BackgroundStdDevRelativeToAuto).HasColumnType("REAL");
            entity.Property(e => e.BackgroundMedianRelativeToAuto).HasColumnType("REAL");
            entity.Property(e => e.ModifiedAt).HasConversion(dateTimeOffsetConverter);
            // There is one assessment per intent. Deleting the intent is blocked while its
            // assessment exists.
            entity.HasOne(e => e.CaptureIntent)
                .WithOne(i => i.FrameAssessment)
                .HasForeignKey<ProjectFrameAssessment>(e => e.CaptureIntentId)
                .OnDelete(DeleteBehavior.NoAction);
        });

        // ProjectSession configuration
        modelBuilder.Entity<ProjectSession>(entity =>
        {
            // Both percentages may be null or lie in the range 0 to 100 inclusive. Values above
            // 100 for over-collected targets are rejected.
            entity.HasCheckConstraint("CK_ProjectSession_TargetProgressPercent", "TargetProgressPercent IS NULL OR (TargetProgressPercent >= 0 AND TargetProgressPercent <= 100)");
            entity.HasCheckConstraint("CK_ProjectSession_FilterProgressPercent", "FilterProgressPercent IS NULL OR (FilterProgressPercent >= 0 AND FilterProgressPercent <= 100)");
            entity.HasKey(e => e.Id);
            entity.Property(e => e.SessionKey).IsRequired().HasMaxLength(50);
            // The limit of 10 characters fits a yyyy-MM-dd night key exactly.
            entity.Property(e => e.NightKey).IsRequired().HasMaxLength(10);
            entity.Property(e => e.Status).IsRequired().HasMaxLength(10);
            entity.Property(e => e.TargetProgressPercent).HasColumnType("REAL");
            entity.Property(e => e.FilterProgressPercent).HasColumnType("REAL");
            entity.Property(e => e.StartedAt).HasConversion(dateTimeOffsetConverter);
            entity.Property(e => e.UpdatedAt).HasConversion(dateTimeOffsetConverter);
            entity.Property(e => e.EndedAt).HasConversion(nullableDateTimeOffsetConverter);
            entity.HasOne(e => e.ImagingProject)
                .WithMany(p => p.ProjectSessions)
                .HasForeignKey(e => e.ImagingProjectId);
        });

        // TelescopeCalibrationShare configuration
        modelBuilder.Entity<TelescopeCalibrationShare>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.HasIndex(e => e.Code).IsUnique();
            entity.HasIndex(e => e.TelescopeId);
            entity.HasIndex(e => e.ChannelId);
            entity.Property(e => e.CreatedAt).HasConversion(dateTimeOffsetConverter);
        });

        // ChannelRehomeRequest configuration
        modelBuilder.Entity<ChannelRehomeRequest>(entity =>
        {
            entity.HasKey(e => e.Id);
            // At most one rehome request can exist per stack at a time.
            entity.HasIndex(e => e.StackId).IsUnique();
            entity.Property(e => e.CreatedAt).HasConversion(dateTimeOffsetConverter);
        });

        // StackShare configuration
        modelBuilder.Entity<StackShare>(entity =>
        {
            entity.HasKey(s => s.Id);
            entity.HasIndex(s => s.Code).IsUnique();
            entity.Property(s => s.CreatedAt).HasConversion(dateTimeOffsetConverter);
        });

        // Sequence configuration
        modelBuilder.Entity<Sequence>(entity =>
        {
            entity.HasKey(e => e.Id);
            // The name and version pair is unique per bound telescope. Deleting a telescope that
            // sequences are bound to is not cascaded.
            entity.HasIndex(e => new { e.Name, e.Version, e.TelescopeId }).IsUnique();
            entity.HasIndex(e => e.TelescopeId);
            entity.Property(e => e.CreatedAt).HasConversion(dateTimeOffsetConverter);
            entity.Property(e => e.ModifiedAt).HasConversion(dateTimeOffsetConverter);
            entity.HasOne(e => e.BoundTelescope)
                .WithMany()
                .HasForeignKey(e => e.TelescopeId)
                .OnDelete(DeleteBehavior.NoAction);
        });

        // SequenceRoleBinding configuration
        modelBuilder.Entity<SequenceRoleBinding>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.HasIndex(e => new { e.SequenceId, e.RoleName }).IsUnique();
            entity.HasOne(e => e.Sequence)
                .WithMany(s => s.RoleBindings)
                .HasForeignKey(e => e.SequenceId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // SequenceItem configuration (composite key, self-referential parent)
        modelBuilder.Entity<SequenceItem>(entity =>
        {
            entity.HasCheckConstraint("CK_SequenceItem_Kind", "Kind IN ('DeviceAction', 'Container', 'Procedure')");
            // Item ids are unique only within their sequence. Every reference to an item therefore
            // carries SequenceId as well, which keeps parent, variable and binding rows in the
            // same sequence as the item.
            entity.HasKey(e => new { e.SequenceId, e.Id });
            entity.HasOne(e => e.Sequence)
                .WithMany(s => s.Items)
                .HasForeignKey(e => e.SequenceId)
                .OnDelete(DeleteBehavior.Cascade);
            // The parent key reuses SequenceId, so a parent can only come from the same sequence.
            // NoAction means removing a parent on its own is blocked while it has children.
            // Deleting the whole sequence cascades through the Items relation.
            entity.HasOne(e => e.ParentItem)
                .WithMany(s => s.Children)
                .HasForeignKey(e => new { e.SequenceId, e.ParentId })
                .IsRequired(false)
                .OnDelete(DeleteBehavior.NoAction);
            // Positions are unique among the siblings under one parent.
            entity.HasIndex(e => new { e.SequenceId, e.ParentId, e.Position }).IsUnique();
        });

        // SequenceLink configuration
        modelBuilder.Entity<SequenceLink>(entity =>
        {
            entity.HasCheckConstraint("CK_SequenceLink_TriggerKind", "TriggerKind IN ('LogicalCondition', 'ConditionBranch', 'WatchdogThreshold')");
            // The branch value is either the literal 'true' or 'false', or a string made only of
            // digits such as '2'. Any text containing a non-digit, for example '-1' or '1.5',
            // fails the check.
            entity.HasCheckConstraint("CK_SequenceLink_BranchValue", "BranchValue IN ('true', 'false') OR BranchValue NOT GLOB '*[^0-9]*'");
            entity.HasKey(e => e.Id);
            // Identical links with the same source, trigger, branch and destination cannot be
            // stored twice in one sequence.
            entity.HasIndex(e => new { e.SequenceId, e.FromKind, e.FromId, e.TriggerKind, e.BranchValue, e.ToKind, e.ToId }).IsUnique();
            entity.HasOne(e => e.Sequence)
                .WithMany(s => s.Links)
                .HasForeignKey(e => e.SequenceId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // SequenceVariable configuration (child-table key/value storage; empty-key row is the wrapper marker)
        modelBuilder.Entity<SequenceVariable>(entity =>
        {
            entity.HasCheckConstraint("CK_SequenceVariable_Type", "Type IN ('string', 'number', 'boolean', 'array', 'object', 'null', 'unset')");
            // A row with an empty key is the marker for the variable container of an item, and its
            // Type must be 'object'. Rows with a non-empty key may have any of the listed types.
            entity.HasCheckConstraint("CK_SequenceVariable_EmptyKeyRow", "(Key = '' AND Type = 'object') OR Key != ''");
            // The key is (sequence, item, variable name), so each variable name appears once per
            // item.
            entity.HasKey(e => new { e.SequenceId, e.ItemId, e.Key });
            entity.HasOne(e => e.Sequence)
                .WithMany(s => s.Variables)
                .HasForeignKey(e => e.SequenceId)
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(e => e.Item)
                .WithMany()
                .HasForeignKey(e => new { e.SequenceId, e.ItemId })
                .OnDelete(DeleteBehavior.Cascade);
        });

        // SequenceItemBinding configuration
        modelBuilder.Entity<SequenceItemBinding>(entity =>
        {
            entity.HasCheckConstraint("CK_SequenceItemBinding_BindingKind", "BindingKind IN ('RoleInstance', 'ExplicitDevice')");
            entity.HasKey(e => new { e.SequenceId, e.ItemId, e.SlotName });
            entity.HasOne(e => e.Item)
                .WithMany(i => i.Bindings)
                .HasForeignKey(e => new { e.SequenceId, e.ItemId })
                .OnDelete(DeleteBehavior.Cascade);
            // This relation targets (SequenceId, RoleName) rather than the role binding Id, which
            // makes that pair an alternate key that must stay unique. Removing a role binding also
            // removes every item slot bound to it.
            entity.HasOne(e => e.RoleBinding)
                .WithMany()
                .HasForeignKey(e => new { e.SequenceId, e.RoleName })
                .OnDelete(DeleteBehavior.Cascade);
            // The device is referenced by its FQDN. Deleting that device cascades to the slot
            // bindings.
            entity.HasOne(e => e.ExplicitDevice)
                .WithMany()
                .HasForeignKey(e => e.ExplicitDeviceFqdn)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // SequenceInstance configuration
        modelBuilder.Entity<SequenceInstance>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.HasIndex(e => e.NotificationGroupId);
            entity.Property(e => e.CreatedAt).HasConversion(dateTimeOffsetConverter);
            entity.Property(e => e.ModifiedAt).HasConversion(dateTimeOffsetConverter);
            entity.Property(e => e.StartedAt).HasConversion(nullableDateTimeOffsetConverter);
            entity.Property(e => e.EndedAt).HasConversion(nullableDateTimeOffsetConverter);
        });

        // SequenceStepRun configuration
        modelBuilder.Entity<SequenceStepRun>(entity =>
        {
            // Outcome is stored as an integer and limited to codes 0 to 3. A fifth enum value
            // would need this check widened.
            entity.HasCheckConstraint("CK_SequenceStepRun_Outcome", "Outcome IN (0, 1, 2, 3)");
            // One run row exists per item per instance. Rerunning an item updates this row rather
            // than adding another.
            entity.HasKey(e => new { e.InstanceId, e.ItemId });
            entity.Property(e => e.ModifiedAt).HasConversion(dateTimeOffsetConverter);
            entity.Property(e => e.EndedAt).HasConversion(nullableDateTimeOffsetConverter);
            entity.HasOne(e => e.Instance)
                .WithMany(i => i.StepRuns)
                .HasForeignKey(e => e.InstanceId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // SequenceWatcherRun configuration
        modelBuilder.Entity<SequenceWatcherRun>(entity =>
        {
            // Likewise, each watcher item has a single run row per instance, and these rows are
            // deleted with the instance.
            entity.HasKey(e => new { e.InstanceId, e.WatcherItemId });
            entity.Property(e => e.ModifiedAt).HasConversion(dateTimeOffsetConverter);
            entity.HasOne(e => e.Instance)
                .WithMany(i => i.WatcherRuns)
                .HasForeignKey(e => e.InstanceId)
                .OnDelete(DeleteBehavior.Cascade);
        });
    }
}
