/*
 * Carries the AsiAir connection registry as this record's single positional property.
 */
using IxvoRia.Api.Drivers.AsiAir;

namespace IxvoRia.Api.Drivers;

public sealed record AsiAirLiveServices(IAsiAirConnectionRegistry Connections);
