namespace IxvoRia.Api.DTOs
{
    /// <summary>
    /// Response DTO for photo imaging settings.
    /// </summary>
    public record PhotoSettingsResponse(
        Guid PhotoId,
        Guid? PhotoBucketId,
        bool IsManual,
        string Filter,
        bool IsFilterFromFits,
        double ExposureSeconds,
        int? Temperature,
        bool IsTemperatureFromFits,
        int? Gain,
        bool IsGainFromFits,
        Guid? ManualChannelId,
        string PhotoType);

    /// <summary>
    /// Response DTO for bucket-level imaging settings.
    /// </summary>
    public record BucketSettingsResponse(
        Guid BucketId,
        bool IsManual,
        string Filter,
        bool IsFilterFromFits,
        double ExposureSeconds,
        int? Temperature,
        bool IsTemperatureFromFits,
        int? Gain,
        bool IsGainFromFits,
        Guid? ManualChannelId,
        string PhotoType);

    /// <summary>
    /// Request DTO for updating a single photo's imaging settings.
    /// </summary>
    public record UpdatePhotoSettingsRequest(
        bool IsManual,
        string Filter,
        double? ExposureSeconds,
        int? Temperature,
        int? Gain,
        string? Channel = null);
}
