/*
 * Declares plain data records: a debug evaluation result with an optional value and error, a
 * refused sequence start carrying its validation issues, and single-field events wrapping an
 * updated instance, step or watcher DTO.
 */
using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.DTOs;

public record DebugEvaluateResponse(string? Value, string? Error);

public record StartSequenceRefusedResponse(string Message, IReadOnlyList<SequenceValidationIssueDto> Errors);

public record SequenceInstanceUpdatedEvent(SequenceInstanceDto Instance);
public record SequenceStepUpdatedEvent(SequenceStepRunDto Step);
public record SequenceWatcherUpdatedEvent(SequenceWatcherRunDto Watcher);
