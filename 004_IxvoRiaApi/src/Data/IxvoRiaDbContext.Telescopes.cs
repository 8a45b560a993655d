/*
 * Builds the Entity Framework Core model for telescope controllers, telescopes, their event
 * procedures, imaging sessions, photo buckets and joined collaborations with their upload logs and
 * external state maps. ConfigureTelescopes is a private static part of the partial context, so the
 * context's model-building code must call it with its ModelBuilder. Two local converters store the
 * timestamp properties configured here as UTC round-trip text. Relationships pick cascade,
 * restrict or set-null delete rules, and Session and PhotoBucket are hidden from queries once
 * soft-deleted.
 */
using Microsoft.EntityFrameworkCore;
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Procedures;
using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.Data;

public partial class IxvoRiaDbContext
{
    private static void ConfigureTelescopes(ModelBuilder modelBuilder)
    {
        // The value is shifted to UTC before "O" formatting, so every stored string has a +00:00
        // offset. An instant at 22:00 +02:00 is saved as 20:00 +00:00 and read back in UTC, so the
        // original offset is lost. Because all strings share one format and offset, comparing them
        // as text in SQL follows time order.
        var dateTimeOffsetConverter = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<DateTimeOffset, string>(
            v => v.ToUniversalTime().ToString("O"),
            v => DateTimeOffset.Parse(v, null, System.Globalization.DateTimeStyles.AdjustToUniversal));

        // Same conversion as above, except that null passes through as null in both directions.
        var nullableDateTimeOffsetConverter = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<DateTimeOffset?, string?>(
            v => v.HasValue ? v.Value.ToUniversalTime().ToString("O") : null,
            v => v == null ? null : DateTimeOffset.Parse(v, null, System.Globalization.DateTimeStyles.AdjustToUniversal));

        modelBuilder.Entity<TelescopeController>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Name).IsRequired().HasMaxLength(200);
            e.Property(x => x.Alias).IsRequired().HasMaxLength(200);
            e.Property(x => x.Hostname).HasMaxLength(200);
            e.Property(x => x.MacAddress).HasMaxLength(20);
            // The enum is stored by member name, so renaming a member leaves existing rows
            // unreadable.
            e.Property(x => x.Type).HasConversion<string>().HasMaxLength(50);
            // No maximum length is set, so this JSON text column is unbounded.
            e.Property(x => x.IndigoDevicesJson);
            e.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);
            e.Property(x => x.LastSeenAt).HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.OnlineSince).HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.LastTelescopeFrameCapturedAt).HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.LastTelescopeFrameObservedAt).HasConversion(nullableDateTimeOffsetConverter);
            // Two controllers cannot share the same hostname.
            e.HasIndex(x => x.Hostname).IsUnique();
        });

        modelBuilder.Entity<Telescope>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Name).IsRequired().HasMaxLength(200);
            e.Property(x => x.Alias).IsRequired().HasMaxLength(200);
            e.Property(x => x.CameraModel).HasMaxLength(200);
            e.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);
            e.Property(x => x.ProjectReadyAt).HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.GetReadyError).HasMaxLength(1000);
            e.Property(x => x.CameraRotationCapturedAt).HasConversion(nullableDateTimeOffsetConverter);
            // These are database defaults, used when an insert leaves the columns out.
            e.Property(x => x.EndOfNightGraceMinutes).HasDefaultValue(15);
            e.Property(x => x.PolarAlignmentToleranceArcminutes).HasDefaultValue(1.0);
            e.Property(x => x.PolarAlignmentCheckIntervalHours).HasDefaultValue(16);
            e.Property(x => x.PolarAlignmentCheckedAt).HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.PolarAlignmentMeasuredAt).HasConversion(nullableDateTimeOffsetConverter);
            // Limits the grace period to between 0 and 720 minutes, which is twelve hours. The
            // column name is quoted inside the SQL text.
            e.ToTable(t => t.HasCheckConstraint(
                "CK_Telescopes_EndOfNightGraceMinutes",
                "\"EndOfNightGraceMinutes\" >= 0 AND \"EndOfNightGraceMinutes\" <= 720"));
            // A telescope may have no controller. Deleting a controller clears
            // TelescopeControllerId on its telescopes instead of deleting them.
            e.HasOne(x => x.TelescopeController)
                .WithMany(x => x.Telescopes)
                .HasForeignKey(x => x.TelescopeControllerId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<TelescopeProcedure>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Event).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.Mode).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.FailurePolicy).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.StepsJson).IsRequired();
            e.Property(x => x.UpdatedAt).HasConversion(dateTimeOffsetConverter);
            // Deleting a telescope deletes its procedures.
            e.HasOne(x => x.Telescope)
                .WithMany()
                .HasForeignKey(x => x.TelescopeId)
                .OnDelete(DeleteBehavior.Cascade);
            // A sequence cannot be deleted while any procedure still refers to it.
            e.HasOne(x => x.Sequence)
                .WithMany()
                .HasForeignKey(x => x.SequenceId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.Restrict);
            // A telescope has at most one procedure for each event.
            e.HasIndex(x => new { x.TelescopeId, x.Event }).IsUnique();
        });

        modelBuilder.Entity<Session>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.StartedAt).HasConversion(dateTimeOffsetConverter);
            e.Property(x => x.CompletedAt).HasConversion(nullableDateTimeOffsetConverter);
            // Deleting a space object deletes its sessions along with their buckets, through the
            // PhotoBucket cascade.
            e.HasOne(x => x.SpaceObject)
                .WithMany(x => x.Sessions)
                .HasForeignKey(x => x.SpaceObjectId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.Cascade);
            // A telescope or controller with sessions cannot be deleted. This includes
            // soft-deleted sessions, because the query filter does not apply to database
            // constraints.
            e.HasOne(x => x.Telescope)
                .WithMany(x => x.Sessions)
                .HasForeignKey(x => x.TelescopeId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.TelescopeController)
                .WithMany()
                .HasForeignKey(x => x.TelescopeControllerId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.Restrict);
            e.Property(x => x.ExternalId).HasMaxLength(64);
            // Composite index for finding sessions by object, telescope and status. Queries that
            // filter only on later columns cannot use its leading order.
            e.HasIndex(x => new { x.SpaceObjectId, x.TelescopeId, x.Status });
            e.HasIndex(x => x.CollaborationProjectId);
            // Not unique, so the same external id can appear more than once for a telescope.
            e.HasIndex(x => new { x.TelescopeId, x.ExternalId });
            // Rows with IsDeleted set are left out of every query on this set unless the query
            // ignores filters.
            e.HasQueryFilter(x => !x.IsDeleted);
        });

        modelBuilder.Entity<PhotoBucket>(e =>
        {
            e.HasKey(x => x.Id);
            // Deleting a session deletes its buckets. A channel cannot be deleted while any bucket
            // refers to it.
            e.HasOne(x => x.Session)
                .WithMany(x => x.PhotoBuckets)
                .HasForeignKey(x => x.SessionId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.Channel)
                .WithMany()
                .HasForeignKey(x => x.ChannelId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.Restrict);
            e.Property(x => x.ExternalId).HasMaxLength(64);
            // Matches how buckets are grouped: session, photo type, channel and exposure.
            e.HasIndex(x => new { x.SessionId, x.PhotoType, x.ChannelId, x.ExposureSeconds });
            // PhotoCount has no column and is not loaded by EF.
            e.Ignore(x => x.PhotoCount);
            e.Property(x => x.StartedAt).HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.EndedAt).HasConversion(nullableDateTimeOffsetConverter);
            e.HasIndex(x => new { x.SessionId, x.ExternalId });
            // Soft-deleted buckets are hidden from queries in the same way as sessions.
            e.HasQueryFilter(x => !x.IsDeleted);
        });

        modelBuilder.Entity<JoinedCollaboration>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.AstroKey).IsRequired().HasMaxLength(64);
            e.Property(x => x.HostPublicBaseUrl).IsRequired().HasMaxLength(500);
            e.Property(x => x.HostDisplayName).HasMaxLength(120);
            e.Property(x => x.ProjectName).HasMaxLength(200);
            e.Property(x => x.MyDisplayName).HasMaxLength(120);
            e.Property(x => x.MyTelescopePrefillName).HasMaxLength(200);
            e.Property(x => x.JoinedAt).HasConversion(dateTimeOffsetConverter);
            e.Property(x => x.LastSyncedAt).HasConversion(nullableDateTimeOffsetConverter);
            // Each enum here is stored by name, with the length caps shown.
            e.Property(x => x.AccessMode).HasConversion<string>().HasMaxLength(40);
            e.Property(x => x.ApplicationStatus).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.ApplicationDeclineReason).HasMaxLength(2000);
            e.Property(x => x.HostReturnToken).HasMaxLength(128);
            e.Property(x => x.Mode).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.LastExternalSyncAt).HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.DataScope).HasConversion<string>().HasMaxLength(20);
            // Neither index is unique, so several collaborations can share an AstroKey.
            e.HasIndex(x => x.AstroKey);
            e.HasIndex(x => x.IsActive);
        });

        modelBuilder.Entity<CollaborationAutoUploadLog>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Status).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);
            e.Property(x => x.UploadedAt).HasConversion(nullableDateTimeOffsetConverter);
            // Deleting a joined collaboration deletes its upload log rows.
            e.HasOne(x => x.JoinedCollaboration)
                .WithMany()
                .HasForeignKey(x => x.JoinedCollaborationId)
                .OnDelete(DeleteBehavior.Cascade);
            // Each photo gets at most one upload log row per collaboration, so a second insert for
            // the same pair fails.
            e.HasIndex(x => new { x.JoinedCollaborationId, x.PhotoId }).IsUnique();
            e.HasIndex(x => x.Status);
        });

        modelBuilder.Entity<CollaborationExternalStateMap>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.LocalKind).IsRequired().HasMaxLength(20);
            e.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);
            e.HasOne(x => x.JoinedCollaboration)
                .WithMany()
                .HasForeignKey(x => x.JoinedCollaborationId)
                .OnDelete(DeleteBehavior.Cascade);
            // Each local item, identified by kind and id, maps to at most one external state row
            // per collaboration.
            e.HasIndex(x => new { x.JoinedCollaborationId, x.LocalKind, x.LocalId }).IsUnique();
        });
    }
}
