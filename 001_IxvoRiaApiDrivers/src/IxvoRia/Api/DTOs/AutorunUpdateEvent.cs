/*
 * Record of one telescope's run status: mode, frame type, target, last event state, and
 * current-of-total counts for sequence, frame and plan.
 */
namespace IxvoRia.Api.DTOs;

public record AutorunUpdateEvent(
    Guid TelescopeId,
    bool IsRunning,
    string Mode,
    string FrameType,
    string TargetName,
    int SequenceCurrent,
    int SequenceTotal,
    int FrameCurrent,
    int FrameTotal,
    int PlanCurrent,
    int PlanTotal,
    string LastEventState
);
