/*
 * Maps the channel, project-target, sequencing and calibration-stack entities onto the database
 * schema for this context. One static method configures each entity in turn on the ModelBuilder.
 * For each one it sets keys, string lengths, column defaults, enum-to-string conversions, unique
 * and filtered indexes, and check constraints. The chosen delete behaviours decide what deleting a
 * parent does to dependent rows: Cascade removes them, Restrict makes the delete fail, and SetNull
 * clears an optional reference. Index filters and check constraints name quoted columns directly,
 * so renaming a mapped property means updating those SQL strings too.
 */
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Models.Sequencing;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Data;

public partial class IxvoRiaDbContext
{
    /// <summary>
    /// Each entity block is independent, so blocks can be reordered. Relationships declared here
    /// must agree with the navigations on the model classes.
    /// </summary>
    private static void ConfigureChannelsAndStacks(ModelBuilder m)
    {

        m.Entity<UserSettings>(e =>
        {
            e.HasKey(x => x.Id);
        });

        m.Entity<Channel>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Code).HasMaxLength(16);
            e.Property(x => x.Name).IsRequired().HasMaxLength(80);
            e.Property(x => x.Description).IsRequired().HasMaxLength(512);
            e.Property(x => x.FilterName).HasMaxLength(100);
            // The uniqueness only applies to rows that have a Code, so any number of channels may
            // leave Code null.
            e.HasIndex(x => x.Code).IsUnique().HasFilter("\"Code\" IS NOT NULL");
            e.HasIndex(x => x.FilterName).IsUnique().HasFilter("\"FilterName\" IS NOT NULL");
            // Seed rows come from SeededChannels.All, so editing that list changes the data
            // operations that generated migrations produce.
            e.HasData(SeededChannels.All);
        });

        m.Entity<ProjectMosaicPanel>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Epoch).IsRequired().HasMaxLength(20);
            e.Property(x => x.Label).IsRequired().HasMaxLength(100);
            e.HasOne(x => x.Target)
                .WithMany(x => x.Panels)
                .HasForeignKey(x => x.TargetId)
                .OnDelete(DeleteBehavior.Cascade);
            // Within one target, no two panels may share a sort order or a label.
            e.HasIndex(x => new { x.TargetId, x.SortOrder }).IsUnique();
            e.HasIndex(x => new { x.TargetId, x.Label }).IsUnique();
            // Grid cells must be unique only for placed panels. Panels with no position are
            // excluded from this index.
            e.HasIndex(x => new { x.TargetId, x.Row, x.Column })
                .IsUnique()
                .HasFilter("\"Row\" IS NOT NULL AND \"Column\" IS NOT NULL");
            e.ToTable(t =>
            {
                // RA is a half-open range in hours, so 24h must be stored as 0; 23.99 passes and
                // 24 is rejected.
                t.HasCheckConstraint("CK_ProjectMosaicPanels_RaHours", "\"RaHours\" >= 0 AND \"RaHours\" < 24");
                t.HasCheckConstraint("CK_ProjectMosaicPanels_DecDegrees", "\"DecDegrees\" >= -90 AND \"DecDegrees\" <= 90");
                // Row and Column must be null together or set together. For example, Row=2 with
                // Column=NULL is rejected, which keeps the filtered index above meaningful.
                t.HasCheckConstraint("CK_ProjectMosaicPanels_Position", "(\"Row\" IS NULL) = (\"Column\" IS NULL)");
            });
        });

        m.Entity<ProjectChannelGoal>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.IsEnabled).HasDefaultValue(true);
            // The enum is stored by member name, up to 30 characters. Renaming a member therefore
            // leaves existing rows holding a value that no longer converts.
            e.Property(x => x.SelectionMode)
                .HasConversion<string>()
                .HasMaxLength(30)
                .HasDefaultValue(ProjectChannelSelectionMode.Auto);
            e.Property(x => x.DeviceFilterName).HasMaxLength(200);
            e.HasOne(x => x.Target)
                .WithMany(x => x.Goals)
                .HasForeignKey(x => x.TargetId)
                .OnDelete(DeleteBehavior.Cascade);
            // Channel has no collection back to goals, and a channel still used by any goal cannot
            // be deleted.
            e.HasOne(x => x.Channel)
                .WithMany()
                .HasForeignKey(x => x.ChannelId)
                .OnDelete(DeleteBehavior.Restrict);
            // A target can hold at most one goal per channel.
            e.HasIndex(x => new { x.TargetId, x.ChannelId }).IsUnique();
            // This index is not unique, so two goals in a target may share a sort order.
            e.HasIndex(x => new { x.TargetId, x.SortOrder });
            e.ToTable(t =>
            {
                t.HasCheckConstraint("CK_ProjectChannelGoals_TargetFrames", "\"TargetFrames\" > 0");
                t.HasCheckConstraint("CK_ProjectChannelGoals_ExposureSeconds", "\"ExposureSeconds\" > 0");
            });
        });

        m.Entity<ProjectConstraint>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.TypeId).IsRequired().HasMaxLength(60);
            e.Property(x => x.ConfigJson).IsRequired();
            e.Property(x => x.IsEnabled).HasDefaultValue(true);
            e.HasOne(x => x.Target)
                .WithMany(x => x.Constraints)
                .HasForeignKey(x => x.TargetId)
                .OnDelete(DeleteBehavior.Cascade);
            // A target carries at most one constraint of each TypeId, with its settings kept as a
            // required JSON string.
            e.HasIndex(x => new { x.TargetId, x.TypeId }).IsUnique();
        });

        m.Entity<ProjectExecutionGoal>(e =>
        {
            // The composite key allows each goal at most once per execution, with no separate Id
            // column.
            e.HasKey(x => new { x.ExecutionId, x.GoalId });
            e.HasOne(x => x.Execution)
                .WithMany(x => x.Goals)
                .HasForeignKey(x => x.ExecutionId)
                .OnDelete(DeleteBehavior.Cascade);
            // Deleting a goal must fail while an execution still references it.
            e.HasOne(x => x.Goal)
                .WithMany(x => x.ExecutionGoals)
                .HasForeignKey(x => x.GoalId)
                .OnDelete(DeleteBehavior.Restrict);
            e.ToTable(t =>
            {
                t.HasCheckConstraint("CK_ProjectExecutionGoals_PlannedFrames", "\"PlannedFrames\" > 0");
                t.HasCheckConstraint("CK_ProjectExecutionGoals_CapturedFrames", "\"CapturedFrames\" >= 0 AND \"CapturedFrames\" <= \"PlannedFrames\"");
                t.HasCheckConstraint("CK_ProjectExecutionGoals_ReleasedFrames", "\"ReleasedFrames\" >= 0 AND \"ReleasedFrames\" <= \"PlannedFrames\"");
                // This check catches what the per-column checks allow. For example, Planned=10,
                // Captured=6 and Released=5 each pass alone, but 6+5=11 exceeds 10 and is
                // rejected.
                t.HasCheckConstraint("CK_ProjectExecutionGoals_AccountedFrames", "\"CapturedFrames\" + \"ReleasedFrames\" <= \"PlannedFrames\"");
            });
        });

        m.Entity<SequenceItem>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.ActionTypeId).IsRequired().HasMaxLength(50);
            e.Property(x => x.DisplayName).IsRequired().HasMaxLength(200);
            // OnError is persisted as the enum member name, up to 20 characters.
            e.Property(x => x.OnError).HasConversion<string>().HasMaxLength(20);
            e.HasOne(x => x.Sequence)
                .WithMany(s => s.Items)
                .HasForeignKey(x => x.SequenceId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(x => x.SequenceId);
        });

        m.Entity<SequenceLink>(e =>
        {
            e.HasKey(x => x.Id);
            // Port names default to Out and In when no other value is supplied.
            e.Property(x => x.FromPort).IsRequired().HasMaxLength(30).HasDefaultValue("Out");
            e.Property(x => x.ToPort).IsRequired().HasMaxLength(30).HasDefaultValue("In");
            e.HasOne(x => x.Sequence)
                .WithMany(s => s.Links)
                .HasForeignKey(x => x.SequenceId)
                .OnDelete(DeleteBehavior.Cascade);
            // Each output port of an item can start at most one link, so a port feeds a single
            // downstream item.
            e.HasIndex(x => new { x.FromItemId, x.FromPort }).IsUnique();
            // Non-unique, so several links may enter the same item.
            e.HasIndex(x => x.ToItemId);
        });

        m.Entity<StackBiasAssignment>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasOne(x => x.Stack)
                .WithMany(s => s.BiasAssignments)
                .HasForeignKey(x => x.StackId)
                .OnDelete(DeleteBehavior.Cascade);
            // Session has no collection of these rows, and deleting a session removes its stack
            // assignments.
            e.HasOne(x => x.Session)
                .WithMany()
                .HasForeignKey(x => x.SessionId)
                .OnDelete(DeleteBehavior.Cascade);
            // Deleting the bias bucket keeps the assignment but clears its bucket reference.
            e.HasOne(x => x.BiasBucket)
                .WithMany()
                .HasForeignKey(x => x.BiasBucketId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.SetNull);
            // A stack holds at most one bias assignment per session.
            e.HasIndex(x => new { x.StackId, x.SessionId }).IsUnique();
        });

        m.Entity<StackLightEntry>(e =>
        {
            e.HasKey(x => x.Id);
            // Stack delete is the only thing that should clean these up —
            // it owns the lifecycle of its assignment module's rows.
            e.HasOne(x => x.Stack)
                .WithMany(s => s.LightEntries)
                .HasForeignKey(x => x.StackId)
                .OnDelete(DeleteBehavior.Cascade);
            // Restrict prevents a bucket delete from silently rewriting
            // review decisions.
            e.HasOne(x => x.LightBucket)
                .WithMany()
                .HasForeignKey(x => x.LightBucketId)
                .OnDelete(DeleteBehavior.Restrict);
            // SetNull on the optional ones so deleting the chosen flat
            // / dark quietly clears the modifier instead of erroring.
            e.HasOne(x => x.FlatBucket)
                .WithMany()
                .HasForeignKey(x => x.FlatBucketId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.SetNull);
            e.HasOne(x => x.DarkBucket)
                .WithMany()
                .HasForeignKey(x => x.DarkBucketId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.SetNull);
            // Each light bucket can be entered into a given stack only once.
            e.HasIndex(x => new { x.StackId, x.LightBucketId }).IsUnique();
        });

        m.Entity<StackLightEntryPhoto>(e =>
        {
            e.HasKey(x => x.Id);
            // Deleting either the entry or the source photo cascades rows down.
            e.HasOne(x => x.StackLightEntry)
                .WithMany(e => e.EntryPhotos)
                .HasForeignKey(x => x.StackLightEntryId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.Photo)
                .WithMany()
                .HasForeignKey(x => x.PhotoId)
                .OnDelete(DeleteBehavior.Cascade);
            // A photo can be attached to the same entry only once.
            e.HasIndex(x => new { x.StackLightEntryId, x.PhotoId }).IsUnique();
        });

        m.Entity<SessionBiasAssignment>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasOne(x => x.Session)
                .WithMany(s => s.BiasAssignments)
                .HasForeignKey(x => x.SessionId)
                .OnDelete(DeleteBehavior.Cascade);
            // Here, unlike the stack-level bias assignment, deleting the bias bucket removes the
            // session assignment outright.
            e.HasOne(x => x.BiasBucket)
                .WithMany()
                .HasForeignKey(x => x.BiasBucketId)
                .OnDelete(DeleteBehavior.Cascade);
            // The index is not unique, so a session may hold several assignments for the same
            // gain.
            e.HasIndex(x => new { x.SessionId, x.Gain });
        });
    }
}
