namespace IxvoRia.Api.Services.Provisioning;

/// <summary>
/// Orchestrator state for the first-run dependency sequence.
/// </summary>
public record DependenciesStatus(bool Installing, bool AllReady, ToolState[] Tools);
