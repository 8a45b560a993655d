/*
 * Immutable capture plan: a version number plus its ordered list of entries.
 */
using IxvoRia.Api.Drivers.Sequencing;

namespace IxvoRia.Api.Services.Projects.Sequencing;

public sealed record ProjectCapturePlan(
    int Version,
    IReadOnlyList<ProjectCapturePlanEntry> Entries);
