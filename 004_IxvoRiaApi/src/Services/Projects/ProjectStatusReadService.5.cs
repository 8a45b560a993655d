global using System.Text.Json;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs.Projects;
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Devices;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects;

/// <summary>
/// Project-owned execution, scheduler, goal and frame-disposition read model.
/// </summary>
public sealed partial class ProjectStatusReadService
{
    /// <summary>
    /// Any unlisted code falls back to the generic reason, so a newer or unknown stored code still
    /// shows readable text.
    /// </summary>
    private static string DescribeReason(string code) => code switch
    {
        "not_calibrated" => LocalizeText.Get(LocalizedText.ProjectReasonNotCalibrated),
        "unsolved" => LocalizeText.Get(LocalizedText.ProjectReasonUnsolved),
        "missing_coordinates" => LocalizeText.Get(LocalizedText.ProjectReasonMissingCoordinates),
        "fwhm_exceeded" => LocalizeText.Get(LocalizedText.ProjectReasonFwhmExceeded),
        "star_count_low" => LocalizeText.Get(LocalizedText.ProjectReasonStarCountLow),
        "eccentricity_exceeded" => LocalizeText.Get(LocalizedText.ProjectReasonEccentricityExceeded),
        _ => LocalizeText.Get(LocalizedText.ProjectReasonGeneric),
    };

    /// <summary>
    /// Reads a stored JSON string array of rejection codes and never returns null.
    /// </summary>
    private static IReadOnlyList<string> ParseCodes(string? json)
    {
        // Null or blank columns mean no codes. Deserializing an empty string would throw instead.
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            // A stored JSON null literal deserializes to null rather than throwing, so the
            // fallback keeps the result non-null.
            return JsonSerializer.Deserialize<string[]>(json) ?? [];
        }
        catch
        {
            // A malformed row must not kill the whole status response,
            // so codes stay empty.
            return [];
        }
    }
}
