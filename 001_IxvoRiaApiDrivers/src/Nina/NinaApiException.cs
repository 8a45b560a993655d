namespace IxvoRia.Api.Drivers.Nina;

/// <summary>
/// StatusCode carries the numeric status of the failed call. AmbiguousCenteringFailure defaults to
/// false unless it is set at construction.
/// </summary>
public sealed class NinaApiException(int statusCode, string message, string? type = null) : Exception(message)
{
    public int StatusCode { get; } = statusCode;

    /// <summary>NINA's error type from the response envelope, when it gave one.</summary>
    public string? Type { get; } = type;
    public bool AmbiguousCenteringFailure { get; init; }
}
