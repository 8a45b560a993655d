namespace IxvoRia.Api.DTOs;

/// <summary>Request to set or clear the global dark bucket selection.</summary>
public record SetDarkRequest(Guid? DarkBucketId);

/// <summary>A photo bucket entry offered for selection, with its capture settings and photo counts.</summary>
public record BucketPickerItem(Guid Id, string PhotoType, string Filter, double ExposureSeconds, int? Temperature, int? Gain, int TotalPhotos, int ApprovedPhotos, string? SpaceObjectName, string? SessionStartedAt, string TelescopeName, DateTimeOffset FirstPhotoAt, DateTimeOffset? LastPhotoAt, Guid? TelescopeId = null, Guid? ChannelId = null, ChannelInfo? Channel = null);

/// <summary>A storage device (drive/partition) discovered on the host.</summary>
public record StorageDeviceInfo(string DevicePath, string Label, string Size, string MountPoint, string FileSystem, bool IsCurrent, bool IsRemovable);

/// <summary>Request to migrate active storage to a new device.</summary>
public record StorageMigrateRequest(string DevicePath, bool CopyData);

/// <summary>Migration status response.</summary>
public record StorageMigrateStatusResponse(bool Running, string? Stage, string Detail, string? Error, bool Completed);
