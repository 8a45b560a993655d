namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// The task-queue payload of a <see cref="SequenceRunTaskHandler">sequence
/// run</see> lease.
/// </summary>
/// <remarks>
/// Only the instance's identity travels in the payload.
/// </remarks>
/// <param name="InstanceId">The sequence instance this lease runs.</param>
public sealed record SequenceRunPayload(Guid InstanceId);
