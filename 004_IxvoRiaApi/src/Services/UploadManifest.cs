namespace IxvoRia.Api.Services;

/// <summary>
/// Манифест загрузки FITS-архива: телескоп, объект съёмки и время создания.
/// </summary>
public sealed record UploadManifest(
    Guid UploadId,
    Guid TelescopeId,
    Guid? SpaceObjectId,
    string? SpaceObjectName,
    DateTimeOffset CreatedAt);
