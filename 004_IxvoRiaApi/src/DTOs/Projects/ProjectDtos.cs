/*
 * Request records save a project definition together with its telescope assignments and targets.
 */
using System;
using System.Collections.Generic;

namespace IxvoRia.Api.DTOs.Projects;

public sealed record SaveProjectDefinitionRequest(
  DateTimeOffset? UpdatedAt,
  string Name,
  int Priority,
  IReadOnlyList<ProjectAssignmentInput> Telescopes,
  IReadOnlyList<ProjectTargetInput> Targets);

/// <summary>
/// AcquisitionSequenceId defaults to null when omitted.
/// </summary>
public sealed record ProjectAssignmentInput(
  Guid Id,
  Guid TelescopeId,
  bool IsEnabled,
  Guid? AcquisitionSequenceId = null);
