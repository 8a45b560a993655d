/*
 * Holds a telescope's optics, camera rotation, site coordinates, readiness state, polar-alignment
 * settings and end-of-night grace, plus an optional link to a controller. Type and IsManual are
 * computed on read and never stored.
 */
using System.ComponentModel.DataAnnotations.Schema;
using IxvoRia.Api.Drivers;

namespace IxvoRia.Api.Models;

public class Telescope
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string Alias { get; set; } = string.Empty;
    public int? FocalLength { get; set; }
    public string? CameraModel { get; set; }
    public double? PixelSize { get; set; }
    public double? CameraRotationDegrees { get; set; }
    public DateTimeOffset? CameraRotationCapturedAt { get; set; }
    public Guid? CameraRotationPhotoId { get; set; }
    public double? SiteLatitude { get; set; }
    public double? SiteLongitude { get; set; }
    public DateTimeOffset? ProjectReadyAt { get; set; }
    public Guid? GetReadyInstanceId { get; set; }
    public string? GetReadyError { get; set; }
    public Guid? AutomaticGetReadyInstanceId { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public int EndOfNightGraceMinutes { get; set; } = 15;
    public DateTimeOffset? PolarAlignmentCheckedAt { get; set; }
    public DateTimeOffset? PolarAlignmentMeasuredAt { get; set; }
    public double? PolarAlignmentErrorArcminutes { get; set; }
    /// <summary>
    /// New telescopes start with a 1.0 arcminute alignment tolerance and a 16-hour check interval.
    /// </summary>
    public double PolarAlignmentToleranceArcminutes { get; set; } = 1.0;
    public int PolarAlignmentCheckIntervalHours { get; set; } = 16;

    /// <summary>
    /// Controller backing this telescope. Null for telescopes the user declared manually.
    /// </summary>
    public Guid? TelescopeControllerId { get; set; }
    public TelescopeController? TelescopeController { get; set; }

    /// <summary>
    /// Derived from the controller. NotMapped so EF doesn't try to write it as a column.
    /// </summary>
    [NotMapped]
    public TelescopeType Type => TelescopeController?.Type ?? TelescopeType.Unknown;

    /// <summary>
    /// True only when TelescopeControllerId is null. Type reads the navigation instead of the id,
    /// so if the id is set but the controller was not loaded, IsManual is false while Type reads
    /// Unknown.
    /// </summary>
    [NotMapped]
    public bool IsManual => TelescopeControllerId == null;

    public ICollection<Session> Sessions { get; set; } = new List<Session>();
}
