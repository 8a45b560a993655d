/*
 * Defines the scheduler status snapshot and the payloads for project change notifications, each
 * event wrapping a single DTO or snapshot.
 */
#nullable enable
using IxvoRia.Api.Services.Projects;
using System;
using System.Collections.Generic;

namespace IxvoRia.Api.DTOs.Projects;

/// <summary>
/// LastPassAt may be null, but LastError is declared non-nullable under the enabled nullable
/// context.
/// </summary>
public sealed record ProjectSchedulerStatusDto(
    DateTimeOffset? LastPassAt,
    string LastError,
    IReadOnlyList<ProjectRigSchedulerSnapshot> Rigs,
    IReadOnlyList<ProjectSafeIdleDecision> SafeIdle);

public sealed record ProjectProgressChangedEvent(ProjectProgressDto Progress);

public sealed record ProjectStatusChangedEvent(ProjectStatusSummaryDto Project);

public sealed record ProjectExecutionChangedEvent(ProjectExecutionDto Execution);

/// <summary>
/// Carries one rig's snapshot, the same type listed in the status record's Rigs.
/// </summary>
public sealed record ProjectSchedulerChangedEvent(ProjectRigSchedulerSnapshot Rig);
