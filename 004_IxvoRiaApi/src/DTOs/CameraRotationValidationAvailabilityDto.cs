/*
 * Reports whether camera rotation validation is available, with an optional reason string.
 */
namespace IxvoRia.Api.DTOs;

public record CameraRotationValidationAvailabilityDto(
    bool Available,
    string? UnavailableReason);
