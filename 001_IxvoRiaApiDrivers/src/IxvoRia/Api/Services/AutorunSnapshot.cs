/*
 * Immutable value for one reading of autorun progress, bundling run state, descriptive strings and
 * paired current/total counters, with value equality from the record and tuple-style
 * deconstruction.
 */
namespace IxvoRia.Api.Services;

/// <summary>
/// Being a record, two snapshots are equal when all eleven properties match, and a `with`
/// expression copies one while changing chosen properties through the init setters.
/// </summary>
public sealed record AutorunSnapshot
{
    /// <summary>
    /// Each argument is stored unchanged: nothing checks that a current count stays within its
    /// total or that strings are non-null.
    /// </summary>
    public AutorunSnapshot(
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
        string LastEventState)
    {
        // The `this.` prefix is required because the parameters share the property names and would
        // otherwise shadow them.
        this.IsRunning = IsRunning;
        this.Mode = Mode;
        this.FrameType = FrameType;
        this.TargetName = TargetName;
        this.SequenceCurrent = SequenceCurrent;
        this.SequenceTotal = SequenceTotal;
        this.FrameCurrent = FrameCurrent;
        this.FrameTotal = FrameTotal;
        this.PlanCurrent = PlanCurrent;
        this.PlanTotal = PlanTotal;
        this.LastEventState = LastEventState;
    }

    public bool IsRunning { get; init; }

    public string Mode { get; init; }

    public string FrameType { get; init; }

    public string TargetName { get; init; }

    public int SequenceCurrent { get; init; }

    public int SequenceTotal { get; init; }

    public int FrameCurrent { get; init; }

    public int FrameTotal { get; init; }

    public int PlanCurrent { get; init; }

    public int PlanTotal { get; init; }

    public string LastEventState { get; init; }

    /// <summary>
    /// The out parameters follow constructor order, so `var (running, mode, ...) = snapshot;` must
    /// list all eleven variables in that order.
    /// </summary>
    public void Deconstruct(
        out bool IsRunning,
        out string Mode,
        out string FrameType,
        out string TargetName,
        out int SequenceCurrent,
        out int SequenceTotal,
        out int FrameCurrent,
        out int FrameTotal,
        out int PlanCurrent,
        out int PlanTotal,
        out string LastEventState)
    {
        IsRunning = this.IsRunning;
        Mode = this.Mode;
        FrameType = this.FrameType;
        TargetName = this.TargetName;
        SequenceCurrent = this.SequenceCurrent;
        SequenceTotal = this.SequenceTotal;
        FrameCurrent = this.FrameCurrent;
        FrameTotal = this.FrameTotal;
        PlanCurrent = this.PlanCurrent;
        PlanTotal = this.PlanTotal;
        LastEventState = this.LastEventState;
    }
}
