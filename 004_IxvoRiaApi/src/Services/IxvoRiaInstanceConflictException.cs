/*
 * Exception that carries the conflicting hostname both as a property and inside its fixed message
 * text.
 */
namespace IxvoRia.Api.Services;

public sealed class IxvoRiaInstanceConflictException : Exception
{
    public string ConflictingHostname { get; }
    public IxvoRiaInstanceConflictException(string hostname)
        : base($"Another IxvoRia is currently online on this tailnet ({hostname}).")
    {
        ConflictingHostname = hostname;
    }
}
