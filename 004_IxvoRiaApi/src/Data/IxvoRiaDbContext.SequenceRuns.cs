/*
 * Maps the sequencing and sharing entities onto the EF Core model for SQLite: telescope
 * calibration shares, filter rehome requests, stack share links, sequences with their role
 * bindings, and run instances with their step and watcher rows. Two shared converters store the
 * date-time columns configured here as round-trip "O" text. Removing an instance cascades to its
 * watcher runs and steps, while removing a Sequence or ProjectExecution only clears the instance's
 * link.
 */
using IxvoRia.Api.Drivers;
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Models.Projects;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace IxvoRia.Api.Data;

public partial class IxvoRiaDbContext
{
    private static void ConfigureSequenceRuns(ModelBuilder modelBuilder)
    {
        // SQLite has no native DateTimeOffset support, so convert to ISO-8601 string for comparisons
        var dateTimeOffsetConverter = new ValueConverter<DateTimeOffset, string>(
            v => v.ToString("O"),
            v => DateTimeOffset.Parse(v));

        // Same mapping for optional timestamps: null passes through unchanged in both directions,
        // so a missing StartedAt or ExpiresAt is stored as NULL and never reaches Parse.
        var nullableDateTimeOffsetConverter = new ValueConverter<DateTimeOffset?, string?>(
            v => v == null ? null : v.Value.ToString("O"),
            v => v == null ? null : DateTimeOffset.Parse(v));

        modelBuilder.Entity<TelescopeCalibrationShare>(e =>
        {
            e.HasKey(x => x.Id);
            // No column is created or read for HasAnyShare.
            e.Ignore(x => x.HasAnyShare);
            e.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);
            e.Property(x => x.UpdatedAt).HasConversion(dateTimeOffsetConverter);
            // Both telescope links cascade, so deleting either telescope removes the share row.
            e.HasOne(x => x.TelescopeA).WithMany().HasForeignKey(x => x.TelescopeAId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.TelescopeB).WithMany().HasForeignKey(x => x.TelescopeBId).OnDelete(DeleteBehavior.Cascade);
            // At most one share row per ordered (TelescopeAId, TelescopeBId) pair; a second insert
            // for the same pair fails on save.
            e.HasIndex(x => new { x.TelescopeAId, x.TelescopeBId }).IsUnique();
        });

        modelBuilder.Entity<ChannelRehomeRequest>(e =>
        {
            e.HasKey(x => x.Id);
            // FilterName is required, capped at 100 characters, and half of the unique key below,
            // so a second request for the same telescope and filter fails on save.
            e.Property(x => x.FilterName).IsRequired().HasMaxLength(100);
            e.Property(x => x.RequestedAt).HasConversion(dateTimeOffsetConverter);
            // One request per (telescope, filter).
            e.HasIndex(x => new { x.TelescopeId, x.FilterName }).IsUnique();
        });

        modelBuilder.Entity<StackShare>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Token).IsRequired().HasMaxLength(64);
            // Only Token gets a unique index; UnlockToken is required but neither indexed nor
            // unique.
            e.Property(x => x.UnlockToken).IsRequired().HasMaxLength(64);
            e.Property(x => x.PasswordHash).HasMaxLength(200);
            e.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);
            e.Property(x => x.ExpiresAt).HasConversion(nullableDateTimeOffsetConverter);
            // Shares are deleted with their stack; the non-unique StackId index below supports
            // lookups by stack.
            e.HasOne(x => x.Stack).WithMany(s => s.Shares).HasForeignKey(x => x.StackId).OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(x => x.Token).IsUnique();
            e.HasIndex(x => x.StackId);
        });

        modelBuilder.Entity<Sequence>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Name).IsRequired().HasMaxLength(200);
            e.Property(x => x.Description).HasMaxLength(1000);
            e.Property(x => x.SystemKey).HasMaxLength(100);
            e.Property(x => x.OriginSystemKey).HasMaxLength(100);
            // Partial index: uniqueness applies only to built-in rows so user
            // sequences (SystemKey NULL) remain free-form and duplicatable.
            e.HasIndex(x => x.SystemKey)
                .IsUnique()
                .HasFilter("\"SystemKey\" IS NOT NULL");
            e.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);
            e.Property(x => x.UpdatedAt).HasConversion(dateTimeOffsetConverter);
        });

        modelBuilder.Entity<SequenceRoleBinding>(e =>
        {
            // RoleKey is the primary key, so each role has at most one bound sequence and
            // rebinding means updating that row.
            e.HasKey(x => x.RoleKey);
            e.Property(x => x.RoleKey).HasMaxLength(100);
            e.Property(x => x.BoundAt).HasConversion(dateTimeOffsetConverter);
            // Restrict blocks deleting a Sequence while any role binding still points at it.
            e.HasOne(x => x.Sequence).WithMany().HasForeignKey(x => x.SequenceId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<SequenceInstance>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.SequenceName).IsRequired().HasMaxLength(200);
            // Enums are stored as member names, so renaming a member makes existing rows fail to
            // convert back; names must also fit the column lengths, 20 here and 10 for
            // DesiredState.
            e.Property(x => x.Origin).HasConversion<string>().HasMaxLength(20).HasDefaultValue(SequenceInstanceOrigin.User);
            e.Property(x => x.Status).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.DesiredState).HasConversion<string>().HasMaxLength(10);
            e.Property(x => x.TelescopeName).HasMaxLength(200);
            e.Property(x => x.TelescopeType).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);
            e.Property(x => x.StartedAt).HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.CompletedAt).HasConversion(nullableDateTimeOffsetConverter);
            e.HasIndex(x => x.Status);
            // Deleting a Sequence sets SequenceId to NULL rather than removing its instances.
            e.HasIndex(x => x.SequenceId);
            // Nullable 1:1 to ProjectExecution: NULL for non-project instances.
            e.HasOne(x => x.Sequence).WithMany().HasForeignKey(x => x.SequenceId).IsRequired(false).OnDelete(DeleteBehavior.SetNull);
            // Removing the ProjectExecution clears ProjectExecutionId instead of deleting the
            // instance.
            e.HasOne(x => x.ProjectExecution).WithOne(x => x.SequenceInstance)
                .HasForeignKey<SequenceInstance>(x => x.ProjectExecutionId).IsRequired(false).OnDelete(DeleteBehavior.SetNull);
            // The filtered unique index enforces the one-to-one side: any number of instances may
            // hold NULL, but a given execution id can appear only once.
            e.HasIndex(x => x.ProjectExecutionId)
                .IsUnique()
                .HasFilter("\"ProjectExecutionId\" IS NOT NULL");
        });

        modelBuilder.Entity<SequenceStepRun>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.ActionTypeId).IsRequired().HasMaxLength(50);
            e.Property(x => x.DisplayName).IsRequired().HasMaxLength(200);
            e.Property(x => x.Status).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.ExecutionLane).HasConversion<string>().HasMaxLength(20).HasDefaultValue(SequenceExecutionLane.Main);
            e.Property(x => x.ChosenOutPort).HasMaxLength(30);
            e.Property(x => x.StartedAt).HasConversion(dateTimeOffsetConverter);
            e.Property(x => x.CompletedAt).HasConversion(nullableDateTimeOffsetConverter);
            e.HasOne(x => x.Instance).WithMany(i => i.Steps).HasForeignKey(x => x.InstanceId).OnDelete(DeleteBehavior.Cascade);
            // Steps belong to their instance and also to a watcher run; both links cascade, so
            // deleting an instance removes its steps directly and through its watcher runs.
            e.HasOne(x => x.WatcherRun).WithMany(w => w.Steps).HasForeignKey(x => x.WatcherRunId).OnDelete(DeleteBehavior.Cascade);
            // Seq is unique within an instance, giving each step row a distinct position, whereas
            // the (InstanceId, ItemId) index below allows several step rows for one item.
            e.HasIndex(x => new { x.InstanceId, x.Seq }).IsUnique();
            e.HasIndex(x => new { x.InstanceId, x.ItemId });
        });

        modelBuilder.Entity<SequenceWatcherRun>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Phase).HasConversion<string>().HasMaxLength(20);
            // TargetJson and SettingsJson are required text columns with no length cap.
            e.Property(x => x.TargetJson).IsRequired();
            e.Property(x => x.SettingsJson).IsRequired();
            e.Property(x => x.TriggeredAt).HasConversion(dateTimeOffsetConverter);
            e.Property(x => x.CompletedAt).HasConversion(nullableDateTimeOffsetConverter);
            e.HasOne(x => x.Instance).WithMany(i => i.WatcherRuns).HasForeignKey(x => x.InstanceId).OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(x => new { x.InstanceId, x.Phase });
            e.HasIndex(x => new { x.InstanceId, x.WatcherItemId, x.TriggeredAt });
        });
    }
}
