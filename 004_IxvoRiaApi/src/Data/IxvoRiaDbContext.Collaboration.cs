/*
 * Configures the Entity Framework Core model for collaboration projects and their collaborators,
 * sessions, application frames and upload batches, plus work tasks, space objects and sequence
 * variable bindings, and supplies a one-way digest for API keys. ConfigureCollaboration first
 * builds two date converters and reuses them for each timestamp property it maps, so those columns
 * hold round-trip text instead of native date types. Enum properties are stored by member name
 * with length caps. Delete behaviors set which dependent rows cascade, which have their reference
 * nulled, and which block the delete. HashApiKey stands apart from the model setup.
 */
using System.Security.Cryptography;
using System.Text;
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Sequencing;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Data;

public partial class IxvoRiaDbContext
{
    private static void ConfigureCollaboration(ModelBuilder modelBuilder)
    {
        // The "O" format writes the full date, time, fractional seconds and offset, and parsing
        // with RoundtripKind restores the same offset, so a value survives the round trip
        // unchanged; text comparison in queries follows time order only among values sharing one
        // offset.
        var dateTimeOffsetConverter = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<
            DateTimeOffset, string>(
            v => v.ToString("O"),
            v => DateTimeOffset.Parse(v, null, System.Globalization.DateTimeStyles.RoundtripKind));

        // Null is stored as a database null; on read both null and an empty string come back as
        // null, so an empty column never reaches DateTimeOffset.Parse.
        var nullableDateTimeOffsetConverter = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<
            DateTimeOffset?, string?>(
            v => v.HasValue ? v.Value.ToString("O") : null,
            v => !string.IsNullOrEmpty(v) ? DateTimeOffset.Parse(v, null, System.Globalization.DateTimeStyles.RoundtripKind) : null);

        modelBuilder.Entity<SpaceObject>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Name).IsRequired().HasMaxLength(200);
            e.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);
            // The unique index covers soft-deleted rows too, because the query filter below only
            // hides rows from LINQ queries, so a deleted object's name stays taken.
            e.HasIndex(x => x.Name).IsUnique();
            // Every query on SpaceObject skips rows with IsDeleted set unless the query calls
            // IgnoreQueryFilters.
            e.HasQueryFilter(x => !x.IsDeleted);
        });

        modelBuilder.Entity<SequenceVariable>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Name).IsRequired().HasMaxLength(100);
            // The scope is stored as its enum member name, so renaming a member leaves existing
            // rows holding text that no longer matches it.
            e.Property(x => x.Scope).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.Type).IsRequired().HasMaxLength(40);
            e.Property(x => x.Description).HasMaxLength(500);
            e.HasOne(v => v.Sequence)
                .WithMany(s => s.Variables)
                .HasForeignKey(v => v.SequenceId)
                .OnDelete(DeleteBehavior.Cascade);
            // Variable names must be unique within one sequence, but two sequences may each have a
            // variable with the same name.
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
            // A binding may have no variable. Restrict blocks deleting a variable while any
            // binding still points at it, so those bindings must be removed or cleared first.
            e.HasOne(b => b.Variable)
                .WithMany()
                .HasForeignKey(b => b.VariableId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.Restrict);
            // Each parameter of an item can be bound at most once per direction, so one parameter
            // may have one binding per distinct Direction value.
            e.HasIndex(b => new { b.SequenceItemId, b.Direction, b.ParameterName })
                .IsUnique();
            // Supports finding the bindings that reference a variable, for example before deleting
            // that variable.
            e.HasIndex(b => b.VariableId);
        });

        modelBuilder.Entity<CollaborationProject>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.AstroKey).IsRequired().HasMaxLength(64);
            // AstroKey is unique across all projects, so looking up a project by key yields at
            // most one row.
            e.HasIndex(x => x.AstroKey).IsUnique();
            e.Property(x => x.ProjectName).IsRequired().HasMaxLength(200);
            e.Property(x => x.HostDisplayName).HasMaxLength(120);
            e.Property(x => x.RadiusPreset).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.Status).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.AccessMode).HasConversion<string>().HasMaxLength(30);
            e.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);
            e.Property(x => x.ExpiresAt).HasConversion(nullableDateTimeOffsetConverter);
            // Deleting the target object or the host telescope keeps the project but sets the
            // matching id to null.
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
            // Return tokens must be unique across all collaborators.
            e.HasIndex(x => x.ReturnToken).IsUnique();
            e.Property(x => x.JoinedAt).HasConversion(dateTimeOffsetConverter);
            e.Property(x => x.LastContributedAt).HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.ApplicationStatus).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.ApplicationSubmittedAt).HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.ApplicationReviewedAt).HasConversion(nullableDateTimeOffsetConverter);
            e.Property(x => x.ApplicationDeclineReason).HasMaxLength(2000);
            e.Property(x => x.SubmissionStatus).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.SubmittedAt).HasConversion(nullableDateTimeOffsetConverter);
            // Deleting a project deletes its collaborators, and through the cascades below their
            // sessions and application frames as well.
            e.HasOne(x => x.CollaborationProject)
                .WithMany(p => p.Collaborators)
                .HasForeignKey(x => x.CollaborationProjectId)
                .OnDelete(DeleteBehavior.Cascade);
            // Removing the contributor's telescope keeps the collaborator and clears the
            // reference.
            e.HasOne(x => x.ContributorTelescope)
                .WithMany()
                .HasForeignKey(x => x.ContributorTelescopeId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.SetNull);
            e.HasIndex(x => x.CollaborationProjectId);
        });

        // Each row links a project, a collaborator and a session; deleting any of the three
        // deletes the link.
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
            // A session can be linked to a given project only once, whichever collaborator it is
            // linked through.
            e.HasIndex(x => new { x.CollaborationProjectId, x.SessionId }).IsUnique();
            e.HasIndex(x => new { x.CollaborationProjectId, x.Type });
            e.HasIndex(x => x.CollaboratorId);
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
            // Deleting a requirement deletes its frames, but deleting a photo only clears PhotoId,
            // so the frame record stays.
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

        // No relationships are declared for batches in this method; CollaborationProjectId is only
        // indexed, and the collaborator details are plain columns on the batch.
        modelBuilder.Entity<UploadBatch>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Status).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.CreatedAt).HasConversion(dateTimeOffsetConverter);
            e.Property(x => x.LastActivityAt).HasConversion(dateTimeOffsetConverter);
            // ExpiresAt uses the non-nullable converter, so every batch must carry an expiry.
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
            // Serves lookups of tasks of one type by their correlation id.
            e.HasIndex(x => new { x.Type, x.CorrelationId });
            e.HasIndex(x => x.CreatedAt);
        });

    }

    /// <summary>
    /// API keys are secrets: never persist the presented key, only a SHA-256 digest.
    /// </summary>
    public static string? HashApiKey(string? rawKey)
    {
        // Null or empty input gives null rather than a digest of empty bytes.
        if (string.IsNullOrEmpty(rawKey)) return null;
        // SHA-256 always yields 32 bytes, which Base64 turns into 44 characters. The digest is
        // deterministic, so a presented key can be matched by hashing it and comparing with the
        // stored digest.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(rawKey));
        return Convert.ToBase64String(bytes);
    }
}
