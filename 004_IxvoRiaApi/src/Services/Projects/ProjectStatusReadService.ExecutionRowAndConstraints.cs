/*
 * Holds the projected shape of an execution row, plus two constraint helpers: one pulls a named
 * integer offset from the first altitude-window constraint's JSON config, defaulting to zero, and
 * one turns the implicit darkness definition for a requirement and its sunset and sunrise offsets
 * into a ConstraintBase.
 */
using System.Linq.Expressions;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs.Projects;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Services.Projects.Constraints;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects;

public sealed partial class ProjectStatusReadService
{
    private sealed partial record ExecutionRowShape(
        Guid Id,
        Guid ProjectId,
        Guid AssignmentId,
        Guid TelescopeId,
        string TelescopeName,
        Guid TargetId,
        string TargetLabel,
        Guid? MosaicPanelId,
        string? PanelLabel,
        ProjectExecutionStatus Status,
        string PlannedRequestJson,
        IReadOnlyList<ProjectExecutionGoalDto> Goals,
        Guid? SequenceInstanceId,
        Models.Sequencing.SequenceInstanceStatus? SequenceStatus,
        DateTimeOffset CreatedAt,
        DateTimeOffset? StartedAt,
        DateTimeOffset? EndedAt,
        DateTimeOffset? StopRequestedAt,
        string? StopReason,
        string? ErrorMessage);

    private static int ReadAltitudeOffset(IReadOnlyList<ConstraintBase> constraints, string name)
    {
        // Only the first matching constraint is read, so any later altitude-window entries are
        // ignored.
        var configJson = constraints.FirstOrDefault(x => x.TypeId == "AltitudeWindow")?.ConfigJson;
        if (configJson is null)
        {
            return 0;
        }

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(configJson);
            // The offset is read only after it passes validation, and a value that fails falls
            // back to zero.
            return OffsetObservingWindow.IsValidOffset(doc.RootElement, name)
                ? OffsetObservingWindow.ReadOffset(doc.RootElement, name)
                : 0;
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed config JSON is treated like a missing constraint and yields zero instead
            // of throwing.
            return 0;
        }
    }

    private static ConstraintBase ImplicitDarkness(
        ProjectDarknessRequirement requirement,
        int sunsetOffsetMinutes,
        int sunriseOffsetMinutes)
    {
        var definition = DarknessConstraintEvaluator.ImplicitDefinition(
            requirement,
            sunsetOffsetMinutes,
            sunriseOffsetMinutes);
        // The definition's id, type, config and sort order are copied field by field into a
        // constraint record.
        return new ConstraintBase(
            definition.Id,
            definition.TypeId,
            definition.ConfigJson,
            definition.SortOrder);
    }
}
