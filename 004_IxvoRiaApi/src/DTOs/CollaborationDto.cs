namespace IxvoRia.Api.DTOs;

/// <summary>
/// Resumen de un proyecto colaborativo tal como lo ve su anfitrión.
/// Devuelto por GET /api/collaboration y GET /api/collaboration/{id}.
/// </summary>
public record CollaborationProjectDto(
    Guid Id,
    string AstroKey,
    string MagicLink,
    string ProjectName,
    string HostDisplayName,
    Guid? TargetSpaceObjectId,
    string TargetObjectName,
    double TargetRaDegrees,
    double TargetDecDegrees,
    double InterestRadiusDegrees,
    /// <summary>"close", "medium", "far" o "custom".</summary>
    string RadiusPreset,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ExpiresAt,
    int CollaboratorCount,
    int PendingCount,
    int ApprovedCount,
    int TotalContributions,
    /// <summary>"public" (por defecto) o "private".</summary>
    string AccessMode,
    /// <summary>Lista resumida de requirements (slot, rol, campos requeridos)
    /// sin afiliaciones. Copia ligera del ApplicationTemplate para que
    /// el HostView muestre qué pide el proyecto sin una segunda llamada.</summary>
    List<ApplicationSlotDto> ApplicationRequirements,
    /// <summary>Cantidad de solicitudes en estado pending.</summary>
    int PendingApplications,
    /// <summary>Cantidad de solicitudes en estado approved.</summary>
    int ApprovedApplications
);

/// <summary>
/// Presets de radio de interés en grados para el slider de radio de la campaña.
/// GET /api/collaboration/radius-presets (público).
/// </summary>
public record RadiusPresetsResponse(double Close, double Medium, double Far, double MaxCustom);

/// <summary>
/// Sesión del anfitrión que podría usarse como target de un proyecto colaborativo.
/// Devuelto por GET /api/collaboration/target-candidates.
/// </summary>
public record CollaborationTargetCandidateDto(
    Guid SessionId,
    Guid? SpaceObjectId,
    string SpaceObjectName,
    Guid? TelescopeId,
    /// <summary>ReportedName del telescopio (o null si no tiene).</summary>
    string? TelescopeName,
    DateTimeOffset StartedAt,
    int DownloadedLightCount
);
