/*
 * Records that describe launching a sequence: the request names the definition, an optional
 * telescope, the inputs and the debug options, and the result holds either the created instance
 * with its project id or a refusal with its kind, its message and any validation issues.
 */
using System.Text.Json;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.Services.Sequencing;

public sealed record SequenceLaunchRequest(
    Guid DefinitionId,
    Guid? TelescopeId,
    Dictionary<string, JsonElement> Inputs,
    bool Debug = false,
    Dictionary<Guid, int[]>? ScriptBreakpoints = null,
    SequenceInstanceOrigin Origin = SequenceInstanceOrigin.User,
    Guid? ProjectExecutionId = null,
    Guid? InstanceId = null);

public sealed record SequenceLaunchRefusal(
    SequenceLaunchRefusalKind Kind,
    string Message,
    IReadOnlyList<SequenceValidationIssueDto>? Errors = null);

public sealed record SequenceLaunchResult(
    SequenceInstance? Instance,
    Guid? ProjectId,
    SequenceLaunchRefusal? Refusal)
{
    /// <summary>
    /// Success depends only on Instance being set, and Refused always leaves Instance and ProjectId
    /// null, so a refused result reports false.
    /// </summary>
    public bool Succeeded => Instance is not null;

    public static SequenceLaunchResult Success(SequenceInstance instance, Guid? projectId) =>
        new(instance, projectId, Refusal: null);

    public static SequenceLaunchResult Refused(
        SequenceLaunchRefusalKind kind,
        string message,
        IReadOnlyList<SequenceValidationIssueDto>? errors = null) =>
        new(Instance: null, ProjectId: null, new SequenceLaunchRefusal(kind, message, errors));
}
