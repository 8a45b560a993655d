/*
 * Pairs a raw JSON payload with its controller, telescope, host, port and arrival time.
 */
using System.Text.Json;

namespace IxvoRia.Api.Drivers.Nina;

public sealed record NinaImageSaveItem(
    Guid ControllerId,
    Guid TelescopeId,
    string Host,
    int ApiPort,
    JsonElement Payload,
    DateTimeOffset ReceivedAt);
