/*
 * Sky coordinates for a rotation check, with RA in hours and Dec in degrees.
 */
namespace IxvoRia.Api.DTOs;

public record ValidateCameraRotationRequest(
    double RaHours,
    double DecDegrees,
    string Epoch = "J2000");
