namespace IxvoRia.Api.Services.Sequencing;

/// <summary>What a recovery pass found out about a step interrupted by a restart.</summary>
public enum RecoveryStatus
{
    /// <summary>The outcome could not be established; the engine falls back to the restart policy.</summary>
    Unknown,

    /// <summary>The work finished before the restart; its outputs are handed back.</summary>
    Completed,

    /// <summary>The work never began, so running it now is safe.</summary>
    NotStarted,
}
