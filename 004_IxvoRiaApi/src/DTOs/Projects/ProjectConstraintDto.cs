using System;
using System.Text.Json;

namespace IxvoRia.Api.DTOs.Projects;

/// <summary>
/// One row of a project's ordered constraint sequence.
/// </summary>
/// <param name="Id">Persistence identifier.</param>
/// <param name="TypeId">Constraint kind.</param>
/// <param name="Config">The constraint's parameters as a JSON object.</param>
/// <param name="SortOrder">Evaluation order.</param>
/// <param name="IsEnabled">False to skip without deleting.</param>
public sealed record ProjectConstraintDto(
    Guid Id,
    string TypeId,
    JsonElement Config,
    int SortOrder,
    bool IsEnabled);
