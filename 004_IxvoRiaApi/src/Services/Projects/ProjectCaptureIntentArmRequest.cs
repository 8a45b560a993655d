namespace IxvoRia.Api.Services.Projects;

/// <summary>
/// The frame a Project execution is about to expose, armed as a capture intent before the
/// shutter opens.
/// </summary>
public sealed record ProjectCaptureIntentArmRequest(
    Guid ExecutionId,
    Guid GoalId,
    Guid? TelescopeId,
    Guid? ControllerId,
    Guid? SequenceInstanceId,
    Guid? SequenceStepRunId,
    Guid ChannelId,
    string? DeviceFilterName,
    double ExposureSeconds,
    int? Gain,
    string TargetName);
