using System.Text.Json;

namespace IxvoRia.Api.Drivers.Nina;

/// <summary>
/// One decoded /v2/socket event envelope: the event name, its time if given, and its payload.
/// </summary>
public sealed record NinaEvent(string Event, DateTimeOffset? Time, JsonElement Payload);
