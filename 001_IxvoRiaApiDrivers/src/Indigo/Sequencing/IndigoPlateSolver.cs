namespace IxvoRia.Api.Drivers.Indigo.Sequencing;

/// <summary>Plate-solve property contract shared by Indigo capture and preview-frame solver.</summary>
internal static class IndigoPlateSolver
{
    /// <summary>
    /// These property and item names are shared by capture and the preview solver, so both must use
    /// the same spelling.
    /// </summary>
    public const string SyncProperty = "AGENT_PLATESOLVER_SYNC";
    public const string HintsProperty = "AGENT_PLATESOLVER_HINTS";
    public const string WcsProperty = "AGENT_PLATESOLVER_WCS";
    public const string AbortProperty = "AGENT_PLATESOLVER_ABORT";
    /// <summary>
    /// CENTER and DISABLED are the values the sync property switches between.
    /// </summary>
    public const string Center = "CENTER";
    public const string Disabled = "DISABLED";
}
