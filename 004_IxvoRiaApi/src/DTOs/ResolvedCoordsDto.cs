/*
 * Whether coordinates were resolved, with nullable Ra and Dec values in degrees.
 */
namespace IxvoRia.Api.DTOs;

public record ResolvedCoordsDto(bool Found, double? RaDegrees, double? DecDegrees);
