/*
 * Declares a private nested record pairing a telescope's id and name with a project candidate
 * verdict.
 */
using IxvoRia.Api.DTOs.Projects;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Devices;
using IxvoRia.FeatureFlags;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects;

public sealed partial class ProjectStatusReadService
{
    /// <summary>
    /// Positional record, so its properties are init-only and equality compares all three values.
    /// </summary>
    private sealed record SchedulerCandidate(
        Guid TelescopeId,
        string TelescopeName,
        ProjectCandidateVerdict Candidate);
}
