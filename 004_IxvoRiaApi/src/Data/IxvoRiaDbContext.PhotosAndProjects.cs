/*
 * Maps the photo, sharing, stacking, processing-run, filter-mapping and imaging-project entities
 * onto tables, fixing for each one its keys, column lengths, date conversions, foreign-key delete
 * rules, indexes and soft-delete query filters. ConfigurePhotosAndProjects takes the ModelBuilder,
 * so it has effect only while the model is being built, and it reads the converter fields
 * dateTimeOffsetConverter and nullableDateTimeOffsetConverter declared elsewhere in this partial
 * class. OnConfiguring separately turns off one EF Core warning for every instance of the context.
 */
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Projects;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Data;

public partial class IxvoRiaDbContext
{
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // Ignoring PendingModelChangesWarning lets migration calls go ahead when the current model
        // and the latest migration snapshot differ, instead of EF reporting that mismatch as this
        // warning.
        optionsBuilder.ConfigureWarnings(warnings =>
            warnings.Ignore(Microsoft.EntityFrameworkCore.Diagnostics.RelationalEventId.PendingModelChangesWarning));
    }

    private static void ConfigurePhotosAndProjects(ModelBuilder modelBuilder)
    {

        modelBuilder.Entity<Photo>(entity =>
        {
            entity.HasKey(x => x.Id);
            entity.Property(x => x.FileName).IsRequired().HasMaxLength(500);
            entity.Property(x => x.SourcePath).IsRequired().HasMaxLength(1000);
            entity.Property(x => x.Filter).HasMaxLength(100);
            entity.Property(x => x.RawFilter).HasMaxLength(100);
            entity.Property(x => x.ExternalId).HasMaxLength(64);
            entity.Property(x => x.DedupKey).HasMaxLength(64);
            // Restrict means a channel that any photo still names as its manual channel cannot be
            // deleted until those photos are cleared or removed.
            entity.HasOne(x => x.ManualChannel)
                .WithMany()
                .HasForeignKey(x => x.ManualChannelId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.Restrict);
            entity.Property(x => x.DiscoveredAt).HasConversion(dateTimeOffsetConverter);
            entity.Property(x => x.CapturedAt).HasConversion(nullableDateTimeOffsetConverter);
            entity.Property(x => x.DownloadedAt).HasConversion(nullableDateTimeOffsetConverter);
            // Deleting a bucket deletes its photos, and deleting a stack deletes its result
            // photos; both links are optional, so a photo may belong to neither.
            entity.HasOne(x => x.PhotoBucket)
                .WithMany(x => x.Photos)
                .HasForeignKey(x => x.PhotoBucketId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(x => x.Stack)
                .WithMany(x => x.ResultPhotos)
                .HasForeignKey(x => x.StackId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.Cascade);
            // SourcePath is the only unique key besides Id: saving a second photo with an existing
            // path fails, while DedupKey and the other indexes below only speed up lookups and
            // allow duplicates.
            entity.HasIndex(x => x.SourcePath).IsUnique();
            entity.HasIndex(x => x.DedupKey);
            entity.HasIndex(x => new { x.PhotoBucketId, x.DownloadStatus });
            entity.HasIndex(x => new { x.DownloadStatus, x.ThumbnailStatus });
            entity.HasIndex(x => x.StackId);

            entity.HasIndex(x => new { x.PhotoBucketId, x.ExternalId });
            entity.HasIndex(x => x.SequenceStepRunId);
            entity.HasIndex(x => x.CameraRotationValidationTaskId);

            // Exclude soft-deleted photos from all normal queries
            entity.HasQueryFilter(x => !x.IsDeleted);
        });

        // A share belongs to exactly one photo and disappears with it; only Token is unique and
        // indexed, so lookups by UnlockToken scan the table.
        modelBuilder.Entity<PhotoShare>(entity =>
        {
            entity.HasKey(x => x.Id);
            entity.Property(x => x.Token).IsRequired().HasMaxLength(64);
            entity.Property(x => x.UnlockToken).IsRequired().HasMaxLength(64);
            entity.Property(x => x.PasswordHash).HasMaxLength(200);
            entity.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);
            entity.Property(x => x.ExpiresAt).HasConversion(nullableDateTimeOffsetConverter);
            entity.HasOne(x => x.Photo)
                .WithMany(x => x.Shares)
                .HasForeignKey(x => x.PhotoId)
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasIndex(x => x.Token).IsUnique();
            entity.HasIndex(x => x.PhotoId);
        });

        modelBuilder.Entity<Stack>(entity =>
        {
            entity.HasKey(x => x.Id);

            entity.Property(x => x.Name).IsRequired().HasMaxLength(200);
            entity.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);
            entity.Property(x => x.ProcessingStartedAt).HasConversion(nullableDateTimeOffsetConverter);
            entity.Property(x => x.ProcessingCompletedAt).HasConversion(nullableDateTimeOffsetConverter);

            entity.HasIndex(x => x.CollaborationProjectId);

            // Exclude soft-deleted stacks from all normal queries
            entity.HasQueryFilter(x => !x.IsDeleted);
        });


        modelBuilder.Entity<LicenseInfo>(e =>
        {
            e.HasKey(x => x.Id);

            e.Property(x => x.LastValidatedAt).HasConversion(nullableDateTimeOffsetConverter);
        });

        modelBuilder.Entity<ProcessedPhoto>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.UploadedAt).HasConversion(dateTimeOffsetConverter);

            // Deleting either the space object or the stack removes the processed photo, and
            // through the cascade below also its shares.
            e.HasOne(x => x.SpaceObject)
                .WithMany()
                .HasForeignKey(x => x.SpaceObjectId)
                .OnDelete(DeleteBehavior.Cascade);

            e.HasOne(x => x.Stack)
                .WithMany(s => s.ProcessedPhotos)
                .HasForeignKey(x => x.StackId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ProcessedPhotoRun>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.StartedAt).HasConversion(dateTimeOffsetConverter);
            e.Property(x => x.CompletedAt).HasConversion(nullableDateTimeOffsetConverter);

            e.HasOne(x => x.Stack)
                .WithMany()
                .HasForeignKey(x => x.StackId)
                .OnDelete(DeleteBehavior.Cascade);

            // SetNull keeps a run's history when its processed photo is deleted and only clears
            // ProcessedPhotoId, whereas deleting the stack removes the run.
            e.HasOne(x => x.ProcessedPhoto)
                .WithMany()
                .HasForeignKey(x => x.ProcessedPhotoId)
                .OnDelete(DeleteBehavior.SetNull);

            e.HasIndex(x => x.StackId);
            e.HasIndex(x => x.Status);
        });

        modelBuilder.Entity<ProcessedPhotoShare>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasIndex(x => x.Token).IsUnique();
            e.HasIndex(x => x.ProcessedPhotoId);
            e.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);
            e.Property(x => x.ExpiresAt).HasConversion(nullableDateTimeOffsetConverter);

            e.HasOne(x => x.ProcessedPhoto)
                .WithMany(p => p.Shares)
                .HasForeignKey(x => x.ProcessedPhotoId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<TelescopeFilterMapping>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.FilterName).IsRequired().HasMaxLength(100);
            e.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);
            e.Property(x => x.UpdatedAt).HasConversion(dateTimeOffsetConverter);

            e.HasOne(x => x.Telescope)
                .WithMany()
                .HasForeignKey(x => x.TelescopeId)
                .OnDelete(DeleteBehavior.Cascade);

            e.HasOne(x => x.Channel)
                .WithMany()
                .HasForeignKey(x => x.ChannelId)
                .OnDelete(DeleteBehavior.Restrict);

            // Each telescope may map a given filter name to a channel once, so a second row for
            // the same telescope and name fails on save.
            e.HasIndex(x => new { x.TelescopeId, x.FilterName })
                .IsUnique();
        });

        modelBuilder.Entity<ImagingProject>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Name).IsRequired().HasMaxLength(200);
            // The status is stored as its enum member name, so renaming a member breaks reading
            // rows already saved under the old name.
            e.Property(x => x.Status).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.ActivatedAt).HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.CompletedAt).HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);
            // As a concurrency token, the original DefinitionUpdatedAt is checked when the row is
            // updated; if another writer changed it first, SaveChanges throws
            // DbUpdateConcurrencyException, which only works if code editing the definition also
            // writes a new value here.
            e.Property(x => x.DefinitionUpdatedAt)
                .HasConversion(dateTimeOffsetConverter)
                .IsConcurrencyToken();
            e.Property(x => x.UpdatedAt).HasConversion(dateTimeOffsetConverter);
            e.Property(x => x.DeletedAt).HasConversion(nullableDateTimeOffsetConverter);

            e.HasIndex(x => new { x.Status, x.Priority });
            e.HasIndex(x => x.IsDeleted);
            // IsDeleted is both indexed and filtered, so every normal query on projects adds this
            // predicate.
            e.HasQueryFilter(x => !x.IsDeleted);
        });

        modelBuilder.Entity<ProjectTarget>(e =>
        {
            e.ToTable(t =>
            {
                // These constraints quote column names that match the property names, so renaming
                // one of those properties needs the SQL text changed too. For example, RaHours
                // 23.99 passes but 24 is rejected, DecDegrees may be exactly -90 or 90,
                // MaxEccentricity 0 passes but 1 fails, and MaxFwhmArcseconds must be strictly
                // positive.
                t.HasCheckConstraint("CK_ProjectTargets_RaHours", "\"RaHours\" >= 0 AND \"RaHours\" < 24");
                t.HasCheckConstraint("CK_ProjectTargets_DecDegrees", "\"DecDegrees\" >= -90 AND \"DecDegrees\" <= 90");
                t.HasCheckConstraint(
                    "CK_ProjectTargets_MaxEccentricity",
                    "\"MaxEccentricity\" IS NULL OR (\"MaxEccentricity\" >= 0 AND \"MaxEccentricity\" < 1)");
                t.HasCheckConstraint(
                    "CK_ProjectTargets_MaxFwhmArcseconds",
                    "\"MaxFwhmArcseconds\" IS NULL OR \"MaxFwhmArcseconds\" > 0");
                t.HasCheckConstraint(
                    "CK_ProjectTargets_MinStarCount",
                    "\"MinStarCount\" IS NULL OR \"MinStarCount\" >= 0");
            });
            e.HasKey(x => x.Id);
            e.Property(x => x.Label).HasMaxLength(200);
            e.Property(x => x.Epoch).IsRequired().HasMaxLength(20);
            // The string enums get database defaults: when a new row's property still holds its
            // CLR default, EF leaves it out of the insert and the value named here is stored
            // instead.
            e.Property(x => x.Mode).HasConversion<string>().HasMaxLength(20)
                .HasDefaultValue(ProjectTargetMode.Single);
            e.Property(x => x.MosaicPlanMode).HasConversion<string>().HasMaxLength(20)
                .HasDefaultValue(ProjectMosaicPlanMode.PanelFirst);
            e.Property(x => x.DarknessRequirement).HasConversion<string>().HasMaxLength(30)
                .HasDefaultValue(ProjectDarknessRequirement.AstronomicalTwilight);
            e.Property(x => x.SunsetOffsetMinutes).HasDefaultValue(0);
            e.Property(x => x.SunriseOffsetMinutes).HasDefaultValue(0);
            // The JSON column is required, so a null or unset string makes SaveChanges fail rather
            // than store an empty setting.
            e.Property(x => x.AcquisitionSettingsJson).IsRequired();
            e.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);

            // Hard-deleting a project deletes its targets, while soft deletion leaves them in
            // place; telescopes and space objects cannot be deleted while any target uses them.
            e.HasOne(x => x.Project)
                .WithMany(x => x.Targets)
                .HasForeignKey(x => x.ProjectId)
                .OnDelete(DeleteBehavior.Cascade);

            e.HasOne(x => x.Telescope)
                .WithMany()
                .HasForeignKey(x => x.TelescopeId)
                .OnDelete(DeleteBehavior.Restrict);

            e.HasOne(x => x.SpaceObject)
                .WithMany()
                .HasForeignKey(x => x.SpaceObjectId)
                .OnDelete(DeleteBehavior.Restrict);

            // Two targets in one project cannot share a SortOrder, so reordering must never leave
            // two rows with the same value at the moment they are written.
            e.HasIndex(x => new { x.ProjectId, x.SortOrder }).IsUnique();
            e.HasIndex(x => x.TelescopeId);
            e.HasIndex(x => x.SpaceObjectId);
        });
    }
}
