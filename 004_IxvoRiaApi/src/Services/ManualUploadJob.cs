namespace IxvoRia.Api.Services;

using IxvoRia.Api.Models;

/// <summary>
/// Работа, кладомая в очередь обработки после успешного complete загрузки.
/// Базовый набор — UploadId, TempDirAbs, TelescopeId, SpaceObjectId,
/// SpaceObjectName. Параметры коллаборации, install token и признак заявки
/// опциональны; nullable-дефолты сохраняют совместимость с короткими вызовами.
/// </summary>
public sealed record ManualUploadJob(
    Guid UploadId,
    string TempDirAbs,
    Guid? TelescopeId,
    Guid? SpaceObjectId,
    string? SpaceObjectName,
    Guid? CollaborationProjectId = null,
    string? CollaboratorDisplayName = null,
    string? CollaboratorTelescopeName = null,
    CollaboratorKind? CollaboratorKind = null,
    string? RemoteInstallationId = null,
    string? ContributorReturnToken = null,
    bool IsApplication = false,
    Guid? TargetBucketId = null);
