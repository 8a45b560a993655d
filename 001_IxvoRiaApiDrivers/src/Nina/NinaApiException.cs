namespace IxvoRia.Api.Drivers.Nina;

/// <summary>
/// StatusCode carries the numeric status of the failed call. AmbiguousCenteringFailure defaults to
/// false unless it is set at construction.
/// </summary>
public sealed class NinaApiException(string message, int statusCode) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
    public bool AmbiguousCenteringFailure { get; init; }
}
