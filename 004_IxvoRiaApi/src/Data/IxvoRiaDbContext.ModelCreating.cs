/*
 * Builds the Entity Framework Core model for the context. It sets keys, string length limits, text
 * storage for enum-like fields, relationships with their delete rules, and indexes for the upload,
 * collaboration-requirement, scope-item and photo-metadata entities. It then passes the same
 * ModelBuilder to six further Configure methods for the remaining entities. Two static converters
 * keep DateTimeOffset values as round-trip text, and the non-nullable one is applied here to
 * UploadBatch.CreatedAt.
 */
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Models.Procedures;
using IxvoRia.Api.Models.Sequencing;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Data;

public partial class IxvoRiaDbContext : DbContext
{
    // DateTimeOffset stored as ISO 8601 strings in SQLite (required for ORDER BY to work correctly)
    private static readonly Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<DateTimeOffset, string> dateTimeOffsetConverter = new(
        v => v.ToString("O"),
        v => DateTimeOffset.Parse(v));
    /// <summary>
    /// Uses the same round-trip "O" format for optional timestamps; a null value is written as a
    /// null column and read back as null instead of being parsed.
    /// </summary>
    private static readonly Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<DateTimeOffset?, string?> nullableDateTimeOffsetConverter = new(
        v => v.HasValue ? v.Value.ToString("O") : null,
        v => v != null ? DateTimeOffset.Parse(v) : null);

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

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
            // Status is saved as its string form instead of a number, so each converted value must
            // fit in 20 characters.
            entity.Property(e => e.Status)
                .HasConversion<string>()
                .HasMaxLength(20);
            entity.Property(e => e.TusFileId).HasMaxLength(100);

            // Deleting an UploadBatch also deletes its UploadFile rows.
            entity.HasOne(e => e.UploadBatch)
                .WithMany(b => b.Files)
                .HasForeignKey(e => e.UploadBatchId)
                .OnDelete(DeleteBehavior.Cascade);

            entity.HasIndex(e => e.UploadBatchId);
            // This index lets a file be looked up by its TusFileId without scanning the table.
            entity.HasIndex(e => e.TusFileId);
        });

        // CollaborationApplicationRequirement configuration
        modelBuilder.Entity<CollaborationApplicationRequirement>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.Property(e => e.FrameType)
                .HasConversion<string>()
                .HasMaxLength(20);
            entity.HasOne(e => e.CollaborationProject)
                .WithMany(p => p.ApplicationRequirements)
                .HasForeignKey(e => e.CollaborationProjectId)
                .OnDelete(DeleteBehavior.Cascade);
            // Channel is optional, and Restrict blocks deleting a Channel that a requirement still
            // references. The empty WithMany means Channel has no collection pointing back to
            // requirements.
            entity.HasOne(e => e.Channel)
                .WithMany()
                .HasForeignKey(e => e.ChannelId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.Restrict);
            entity.HasIndex(e => e.CollaborationProjectId);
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

        // PhotoMetadata configuration (per-photo extended camera/optics/observation data)
        modelBuilder.Entity<PhotoMetadata>(entity =>
        {
            entity.HasKey(m => m.Id);
            // The unique index on PhotoId enforces the one-to-one link below, so a Photo can have
            // at most one PhotoMetadata row.
            entity.HasIndex(m => m.PhotoId).IsUnique();
            entity.Property(m => m.Filter).HasMaxLength(100);
            entity.Property(m => m.BayerPattern).HasMaxLength(16);
            entity.Property(m => m.CameraModel).HasMaxLength(200);
            entity.HasOne(m => m.Photo)
                .WithOne(p => p.Metadata)
                .HasForeignKey<PhotoMetadata>(m => m.PhotoId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // The other pieces of this class configure the remaining entities; each runs once.
        ConfigureChannelsAndStacks(modelBuilder);
        // These calls all add to the same modelBuilder, so their configuration joins what was set
        // above before the model is finished.
        ConfigureCollaboration(modelBuilder);
        ConfigureTelescopes(modelBuilder);
        ConfigurePhotosAndProjects(modelBuilder);
        ConfigureProjectAutomation(modelBuilder);
        ConfigureSequenceRuns(modelBuilder);
    }
}
