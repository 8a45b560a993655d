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
