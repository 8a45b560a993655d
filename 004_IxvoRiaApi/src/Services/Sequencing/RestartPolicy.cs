namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// What the engine does with a step that was running when the process stopped.
/// </summary>
public enum RestartPolicy
{
    /// <summary>Run the step again from the beginning; repeating it is harmless.</summary>
    Rerun,

    /// <summary>Ask the action's recovery hook what happened before deciding.</summary>
    Verify,

    /// <summary>Fail the step: its work cannot be safely repeated or checked.</summary>
    Fail,

    /// <summary>Resume the step from its last checkpoint.</summary>
    ToStepStart,
}
