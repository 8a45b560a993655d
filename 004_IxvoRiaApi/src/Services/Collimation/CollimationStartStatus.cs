namespace IxvoRia.Api.Services.Collimation;

/// <summary>How a request to start a collimation run ended; see <see cref="CollimationStartOutcome"/>.</summary>
public enum CollimationStartStatus
{
    Started,
    AlreadyRunning,
    TelescopeNotFound,
    Offline,
    Unavailable,
}
