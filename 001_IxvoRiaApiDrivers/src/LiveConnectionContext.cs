using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using IxvoRia.Api.Services;

namespace IxvoRia.Api.Drivers;

/// <summary>
/// Everything a live connection to one telescope needs: identity, address,
/// telemetry sinks, a scope factory for services and the logger.
/// </summary>
public sealed record LiveConnectionContext(
    Guid TelescopeId,
    string TelescopeName,
    string Host,
    int ApiPort,
    Guid ControllerId,
    IGuidingTelemetrySink? GuidingSink,
    GuideStreamSubscriberRegistry? GuideStreamSubscribers,
    IServiceScopeFactory? ScopeFactory,
    ITelescopeEventSink? Events,
    ILogger Log,
    AsiAirLiveServices? AsiAir);
