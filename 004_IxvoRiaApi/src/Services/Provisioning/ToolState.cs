/*
 * Tool name, status text, progress, version and an optional message.
 */
namespace IxvoRia.Api.Services.Provisioning;

public record ToolState(
    string Name,
    string Status,
    int Progress,
    string Version,
    string? Message);
