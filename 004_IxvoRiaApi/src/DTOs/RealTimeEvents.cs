using System;
namespace IxvoRia.Api.DTOs;
/// <summary>Raised when a line of output is produced by a queued photo-processing job.</summary>
public record PhotoProcessingLogEvent(Guid ProcessingId, string Line, int Seq);
/// <summary>Raised when a photo's approval status changes via <c>approve-photo</c>.</summary>
public record PhotoApprovalChangedEvent(Guid PhotoId, Guid PhotoBucketId, Guid SessionId, bool IsApproved);
/// <summary>Raised when a stack photo's approval status changes via <c>approve-stack-photo</c>.</summary>
public record StackPhotoApprovalChangedEvent(Guid StackId, Guid StackLightEntryId, Guid PhotoId, bool IsApproved);
/// <summary>Raised when a stack-level auto-accept flag changes for the scoped (or all) LIGHT entries.</summary>
public record StackEntryAutoAcceptChangedEvent(Guid StackId, Guid StackLightEntryId, bool AutoAcceptNewPhotos);
/// <summary>Raised when the catch-all auto-accept flag changes on a stack.</summary>
public record StackAutoAcceptChangedEvent(Guid StackId, bool AutoAcceptNewPhotos);
/// <summary>Raised when a newly-detected photo is added to a stack entry's photo list.</summary>
public record StackPhotoAddedEvent(Guid StackId, Guid StackLightEntryId, Guid PhotoId, bool IsApproved);
/// <summary>Raised when the license activation state changes (activated or deactivated).</summary>
public record LicenseStatusChangedEvent(string Status);
/// <summary>Raised when a newer version than the current one is available.</summary>
public record UpdateAvailableEvent(string LatestVersion, string CurrentVersion);
