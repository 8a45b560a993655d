using IxvoRia.Api.DTOs;

namespace IxvoRia.Api.Services.Collimation;

/// <summary>
/// Result of <see cref="ICollimationService.TryStartAsync"/>: the resulting <see cref="Status"/> and, on a
/// successful start/resume, the new session's <see cref="State"/> (null otherwise).
/// </summary>
public sealed record CollimationStartOutcome(CollimationStartStatus Status, CollimationStateDto? State);
