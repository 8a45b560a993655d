/*
 * Positional record with one boolean, Enabled, for switching auto-scan on or off.
 */
namespace IxvoRia.Api.DTOs;

public record SetAutoScanRequest(bool Enabled);
