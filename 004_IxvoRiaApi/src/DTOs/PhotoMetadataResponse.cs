/*
 * Carries a photo's filter, exposure range and integration time; gain may be null.
 */
namespace IxvoRia.Api.DTOs;

public record PhotoMetadataResponse(
    string Filter,
    double MinExposureSeconds,
    double MaxExposureSeconds,
    double IntegrationTimeSeconds,
    int? Gain);
