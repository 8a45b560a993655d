/*
 * Maps the project-automation entities onto the database through Entity Framework Core:
 * project-to-telescope assignments, executions, capture intents, frame assessments and
 * project-session links. A single static method configures each entity in turn, setting keys,
 * string and timestamp conversions, length limits, relationships, indexes and check constraints.
 * Most relationships use Restrict, so recorded rows keep their parents from being deleted. The
 * only cascades are from a project to its assignments and from an execution to its capture
 * intents. The only SetNull is on the acquisition sequence.
 */
using Microsoft.EntityFrameworkCore;
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Projects;
namespace IxvoRia.Api.Data;

public partial class IxvoRiaDbContext
{
    /// <summary>
    /// Because the method is static, the converter members it references must also be static and
    /// set before the model is built.
    /// </summary>
    private static void ConfigureProjectAutomation(ModelBuilder builder)
    {
        builder.Entity<ProjectTelescopeAssignment>(e =>
        {
            e.HasKey(x => x.Id);
            // False is the CLR default for bool, so EF Core leaves it out of an insert and the
            // database default of true is stored instead.
            e.Property(x => x.IsEnabled).HasDefaultValue(true);
            // All nullable timestamps here share one converter, so the indexed NextEvaluationAt
            // and its siblings are stored in a single format.
            e.Property(x => x.ActivatedAt).HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.LastEvaluatedAt).HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.NextEvaluationAt).HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.RetryNotBefore).HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.LastAutofocusAt).HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.FailurePausedAt).HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.LastFailure).HasMaxLength(2000);
            // Deleting a project deletes its assignments. That still fails if any execution points
            // at them, because the execution-to-assignment link below is Restrict.
            e.HasOne(x => x.Project)
                .WithMany(x => x.Assignments)
                .HasForeignKey(x => x.ProjectId)
                .OnDelete(DeleteBehavior.Cascade);
            // There is no collection on the telescope side, and Restrict blocks deleting a
            // telescope that still has assignments.
            e.HasOne(x => x.Telescope)
                .WithMany()
                .HasForeignKey(x => x.TelescopeId)
                .OnDelete(DeleteBehavior.Restrict);
            // Deleting an acquisition sequence keeps the assignment and clears its
            // AcquisitionSequenceId.
            e.HasOne(x => x.AcquisitionSequence)
                .WithMany()
                .HasForeignKey(x => x.AcquisitionSequenceId)
                .OnDelete(DeleteBehavior.SetNull);
            // A project can be assigned to a given telescope at most once. A second row with the
            // same pair fails on save.
            e.HasIndex(x => new { x.ProjectId, x.TelescopeId })
                .IsUnique();
            // These two indexes serve lookups of enabled assignments per telescope and lookups
            // ordered or filtered by the next evaluation time.
            e.HasIndex(x => new { x.TelescopeId, x.IsEnabled });
            e.HasIndex(x => x.NextEvaluationAt);
            // ConsecutiveFailures may be zero but never negative, so a decrement below zero is
            // rejected by the database.
            e.ToTable(table => table.HasCheckConstraint(
                "CK_ProjectTelescopeAssignments_ConsecutiveFailures",
                "\"ConsecutiveFailures\" >= 0"));
        });

        builder.Entity<ProjectExecution>(e =>
        {
            e.HasKey(x => x.Id);
            // The enum is stored by member name in a 20-character column. Renaming a member breaks
            // existing rows, and a name longer than 20 characters will not fit.
            e.Property(x => x.Status)
                .HasConversion<string>()
                .HasMaxLength(20);
            // Required means non-null only; an empty string still passes.
            e.Property(x => x.PlannedRequestJson).IsRequired();
            e.Property(x => x.StopRequestedAt)
                .HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.StopReason).HasMaxLength(2000);
            e.Property(x => x.StartedAt).HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.EndedAt).HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.ErrorMessage).HasMaxLength(4000);
            e.Property(x => x.CreatedAt)
                .HasConversion(dateTimeOffsetConverter);
            // Restrict on project, target, assignment and panel means executions must be removed
            // before any of those parents can be deleted.
            e.HasOne(x => x.Project)
                .WithMany(x => x.Executions)
                .HasForeignKey(x => x.ProjectId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.Target)
                .WithMany(x => x.Executions)
                .HasForeignKey(x => x.TargetId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.Assignment)
                .WithMany(x => x.Executions)
                .HasForeignKey(x => x.AssignmentId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.MosaicPanel)
                .WithMany()
                .HasForeignKey(x => x.MosaicPanelId)
                .OnDelete(DeleteBehavior.Restrict);
            // Each index leads with a parent key followed by Status, which matches queries for one
            // parent's executions in a given state.
            e.HasIndex(x => new { x.AssignmentId, x.Status });
            e.HasIndex(x => new { x.ProjectId, x.Status });
            e.HasIndex(x => new { x.TargetId, x.Status });
        });

        builder.Entity<ProjectCaptureIntent>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.DeviceFilterName).HasMaxLength(200);
            e.Property(x => x.TargetName).IsRequired().HasMaxLength(200);
            e.Property(x => x.State)
                .HasConversion<string>()
                .HasMaxLength(30);
            e.Property(x => x.ArmedAt)
                .HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.ExposureCompletedAt)
                .HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.MatchUntil)
                .HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.MatchedAt)
                .HasConversion(nullableDateTimeOffsetConverter);
            // Deleting an execution removes its capture intents. That fails if a frame assessment
            // still references one of them, because that link is Restrict.
            e.HasOne(x => x.Execution)
                .WithMany(x => x.CaptureIntents)
                .HasForeignKey(x => x.ExecutionId)
                .OnDelete(DeleteBehavior.Cascade);
            // This configures a foreign key to the target without any navigation property on
            // either side.
            e.HasOne<ProjectTarget>()
                .WithMany()
                .HasForeignKey(x => x.TargetId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.Goal)
                .WithMany(x => x.CaptureIntents)
                .HasForeignKey(x => x.GoalId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.MosaicPanel)
                .WithMany()
                .HasForeignKey(x => x.MosaicPanelId)
                .OnDelete(DeleteBehavior.Restrict);
            // The filter lets any number of unmatched intents have a null MatchedPhotoId, while
            // each photo can match at most one intent.
            e.HasIndex(x => x.MatchedPhotoId)
                .IsUnique()
                .HasFilter("\"MatchedPhotoId\" IS NOT NULL");
            // Column order allows filtering by controller and state with a range on MatchUntil,
            // such as open intents whose match window has not closed.
            e.HasIndex(x => new
            {
                x.ControllerId,
                x.State,
                x.MatchUntil
            });
            e.HasIndex(x => new { x.TelescopeId, x.State });
            e.HasIndex(x => x.ExecutionId);
            // Zero or negative exposure lengths are rejected when the row is saved.
            e.ToTable(table => table.HasCheckConstraint(
                "CK_ProjectCaptureIntents_ExposureSeconds",
                "\"ExposureSeconds\" > 0"));
        });

        builder.Entity<ProjectFrameAssessment>(e =>
        {
            e.HasKey(x => x.Id);
            // The automatic, manual and effective decisions are each stored as an enum name of at
            // most 20 characters.
            e.Property(x => x.AutomaticDecision)
                .HasConversion<string>()
                .HasMaxLength(20);
            e.Property(x => x.ManualOverride)
                .HasConversion<string>()
                .HasMaxLength(20);
            e.Property(x => x.EffectiveDecision)
                .HasConversion<string>()
                .HasMaxLength(20);
            e.Property(x => x.ReasonCodesJson).IsRequired();
            e.Property(x => x.EvaluatedAt)
                .HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.CreatedAt)
                .HasConversion(dateTimeOffsetConverter);
            e.Property(x => x.UpdatedAt)
                .HasConversion(dateTimeOffsetConverter);
            e.HasOne(x => x.Project)
                .WithMany(x => x.FrameAssessments)
                .HasForeignKey(x => x.ProjectId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.Target)
                .WithMany(x => x.FrameAssessments)
                .HasForeignKey(x => x.TargetId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.Execution)
                .WithMany(x => x.FrameAssessments)
                .HasForeignKey(x => x.ExecutionId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.Goal)
                .WithMany(x => x.FrameAssessments)
                .HasForeignKey(x => x.GoalId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.MosaicPanel)
                .WithMany()
                .HasForeignKey(x => x.MosaicPanelId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.CaptureIntent)
                .WithMany(x => x.FrameAssessments)
                .HasForeignKey(x => x.CaptureIntentId)
                .OnDelete(DeleteBehavior.Restrict);
            // Each photo gets at most one assessment, and each capture intent's FrameAssessments
            // collection holds at most one row.
            e.HasIndex(x => x.PhotoId)
                .IsUnique();
            e.HasIndex(x => x.CaptureIntentId)
                .IsUnique();
            // These indexes group assessments by goal and effective decision, scoped to a project
            // or to a target.
            e.HasIndex(x => new
            {
                x.ProjectId,
                x.GoalId,
                x.EffectiveDecision
            });
            e.HasIndex(x => new
            {
                x.TargetId,
                x.GoalId,
                x.EffectiveDecision
            });
            e.HasIndex(x => x.ExecutionId);
        });

        builder.Entity<ProjectSession>(e =>
        {
            // The key lets one session link to several targets, but to each target only once.
            // ProjectId is not part of the key, so it gets its own index below.
            e.HasKey(x => new { x.TargetId, x.SessionId });
            e.Property(x => x.LinkedAt).HasConversion(dateTimeOffsetConverter);
            e.HasOne(x => x.Project)
                .WithMany(x => x.Sessions)
                .HasForeignKey(x => x.ProjectId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.Target)
                .WithMany(x => x.Sessions)
                .HasForeignKey(x => x.TargetId)
                .OnDelete(DeleteBehavior.Restrict);
            // There is no collection on the session side, and a linked session cannot be deleted
            // while this row exists.
            e.HasOne(x => x.Session)
                .WithMany()
                .HasForeignKey(x => x.SessionId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => x.ProjectId);
        });
    }
}
