namespace IxvoRia.Api.Models;

/// <summary>
/// Finished image for a space object; FitsPath is also the key a stack delete uses to sweep this
/// row.
/// </summary>
public class ProcessedPhoto
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SpaceObjectId { get; set; }
    public SpaceObject? SpaceObject { get; set; }
    // The Stack the processed image was produced from. Nullable + unlinked on
    // delete (deleting a stack sweeps the best-effort ProcessedPhoto by
    // FitsPath). Set by the processor at creation once the run passes its
    // own source-stack guards; legacy rows (null) fall back to
    // CreatedAt/DeletedAt by space object.
    public Guid? StackId { get; set; }
    public Stack? Stack { get; set; }
    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// The FITS file plus two PNG renders, full resolution and HD, are all required paths; only the
    /// thumbnail may be missing.
    /// </summary>
    public string FitsPath { get; set; } = string.Empty;
    public string FullResPngPath { get; set; } = string.Empty;
    public string HdPngPath { get; set; } = string.Empty;
    public string? ThumbnailPath { get; set; }
    public DateTimeOffset UploadedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Flag used to pick a space object's featured image.
    /// </summary>
    public bool IsFeatured { get; set; }
    public long FileSizeBytes { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public string? Description { get; set; }
    public ICollection<ProcessedPhotoShare> Shares { get; set; } = new List<ProcessedPhotoShare>();
}
