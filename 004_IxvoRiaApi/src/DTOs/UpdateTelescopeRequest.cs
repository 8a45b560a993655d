/*
 * Request body for updating a telescope, where data annotation attributes limit Name and Alias
 * lengths and the focal length and pixel size ranges.
 */
using System.ComponentModel.DataAnnotations;

namespace IxvoRia.Api.DTOs;

public record UpdateTelescopeRequest(
    [Required][MaxLength(200)] string Name,
    [MaxLength(200)] string Alias,
    [Range(1, 100000)] int? FocalLength = null,
    [Range(0.1, 1000.0)] double? PixelSize = null,
    double? SiteLatitude = null,
    double? SiteLongitude = null,
    int EndOfNightGraceMinutes = 15);
