using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.Models.Procedures;

/// <summary>
/// What a telescope does on one event (getting ready, standing down): a list of built-in steps or
/// a custom sequence. At most one per telescope and event.
/// </summary>
public class TelescopeProcedure
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TelescopeId { get; set; }
    public TelescopeProcedureEvent Event { get; set; }
    public TelescopeProcedureMode Mode { get; set; }
    /// <summary>
    /// JSON array of step ids, used in Steps mode.
    /// </summary>
    public string StepsJson { get; set; } = "[]";
    /// <summary>
    /// The custom sequence, used in CustomSequence mode.
    /// </summary>
    public Guid? SequenceId { get; set; }
    public TelescopeProcedureFailurePolicy FailurePolicy { get; set; }
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;

    public Telescope? Telescope { get; set; }
    public Sequence? Sequence { get; set; }
}

/// <summary>
/// The moment a procedure runs; stored by name.
/// </summary>
public enum TelescopeProcedureEvent
{
    GetReady,
    StandDown
}

/// <summary>
/// Built-in step list or a custom sequence; stored by name.
/// </summary>
public enum TelescopeProcedureMode
{
    Steps,
    CustomSequence
}

/// <summary>
/// Whether projects may still use the telescope after its procedure failed.
/// </summary>
public enum TelescopeProcedureFailurePolicy
{
    DoNotAuthorize,
    AuthorizeAnyway
}

/// <summary>
/// Whether the rig can carry out one procedure step.
/// </summary>
public enum TelescopeProcedureStepState
{
    Available,
    Unsupported,
    Unknown
}

/// <summary>
/// Why a procedure save was refused: bad input, or a clash with the current state.
/// </summary>
public enum TelescopeProcedureRefusalKind
{
    Invalid,
    Conflict
}

public static class TelescopeProcedureEventExtensions
{
    /// <summary>
    /// The name shown to users, e.g. in messages about the event's procedure.
    /// </summary>
    public static string DisplayName(this TelescopeProcedureEvent @event) => @event switch
    {
        TelescopeProcedureEvent.GetReady => "Get Ready",
        TelescopeProcedureEvent.StandDown => "Stand Down",
        _ => @event.ToString(),
    };
}
