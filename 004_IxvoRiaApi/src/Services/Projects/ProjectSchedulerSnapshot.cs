using System;
using System.Collections.Generic;

namespace IxvoRia.Api.Services.Projects;

/// <summary>
/// The whole-project scheduling picture: when it was evaluated and the
/// snapshot of each rig.
/// </summary>
public sealed record ProjectSchedulerSnapshot(
    DateTimeOffset EvaluatedAt,
    IReadOnlyList<ProjectRigSchedulerSnapshot> Rigs);
