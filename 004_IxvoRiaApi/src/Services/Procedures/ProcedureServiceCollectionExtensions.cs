/*
 * Registers seven procedure services as scoped factories, each building its object by hand from
 * services resolved out of the provider. The resolver is shared within a scope by the writer,
 * launcher, get-ready service and reconciler. The get-ready service reaches the launcher through
 * its interface. Resolution happens lazily when a scope asks for a service, so dependencies only
 * need to be registered by then, not before this call.
 */
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Services.Projects;
using IxvoRia.Api.Services.Sequencing;
using Microsoft.AspNetCore.SignalR;

namespace IxvoRia.Api.Services.Procedures;

/// <summary>
/// Registers the telescope procedure services, all scoped.
/// </summary>
public static class ProcedureServiceCollectionExtensions
{
    /// <summary>
    /// Adds TelescopeProcedureResolver, TelescopeProcedureCapabilityService,
    /// CustomProcedureSequenceCheck, TelescopeProcedureWriter,
    /// TelescopeProcedureLauncher, AutomaticGetReadyService and
    /// TelescopeReadinessReconciler, all scoped. Their dependencies (the
    /// DbContext, driver registry, sequencing services, authorization reader,
    /// hub context and TimeProvider) must already be registered.
    /// </summary>
    public static IServiceCollection AddTelescopeProcedures(this IServiceCollection services)
    {
        // A null collection throws here, before any registration is added.
        ArgumentNullException.ThrowIfNull(services);

        // Within one scope, the resolver and every service below that takes the DbContext receive
        // the same context instance.
        services.AddScoped(sp => new TelescopeProcedureResolver(
            sp.GetRequiredService<IxvoRia.Api.Data.IxvoRiaDbContext>(),
            sp.GetRequiredService<IxvoRia.Api.Drivers.ITelescopeDriverRegistry>()));
        // The rig probe is required here, so resolving this service fails if no probe is
        // registered.
        services.AddScoped(sp => new TelescopeProcedureCapabilityService(
            sp.GetRequiredService<IxvoRia.Api.Drivers.Sequencing.SequencerCapabilities>(),
            sp.GetRequiredService<IProjectRigCapabilityProbe>(),
            sp.GetRequiredService<IxvoRia.Api.Drivers.ITelescopeDriverRegistry>()));
        services.AddScoped(sp => new CustomProcedureSequenceCheck(
            sp.GetRequiredService<IxvoRia.Api.Data.IxvoRiaDbContext>(),
            sp.GetRequiredService<IxvoRia.Api.Services.Sequencing.SequenceGraphValidator>()));
        services.AddScoped(sp => new TelescopeProcedureWriter(
            sp.GetRequiredService<IxvoRia.Api.Data.IxvoRiaDbContext>(),
            sp.GetRequiredService<TelescopeProcedureResolver>(),
            sp.GetRequiredService<TelescopeProcedureCapabilityService>(),
            sp.GetRequiredService<CustomProcedureSequenceCheck>(),
            sp.GetRequiredService<System.TimeProvider>()));
        // Registered only under the interface, so consumers must ask for
        // ITelescopeProcedureLauncher; requesting the concrete class would fail to resolve.
        services.AddScoped<ITelescopeProcedureLauncher>(sp => new TelescopeProcedureLauncher(
            sp.GetRequiredService<IxvoRia.Api.Data.IxvoRiaDbContext>(),
            sp.GetRequiredService<TelescopeProcedureResolver>(),
            sp.GetRequiredService<SequenceRoleResolver>(),
            sp.GetRequiredService<SequenceRoleSemanticValidatorRegistry>(),
            sp.GetRequiredService<SequenceValueTypeRegistry>(),
            sp.GetRequiredService<SequenceLaunchService>()));
        // The logger is optional: without logging registered, NullLogger is used, so construction
        // still succeeds.
        services.AddScoped(sp => new AutomaticGetReadyService(
            sp.GetRequiredService<IxvoRia.Api.Data.IxvoRiaDbContext>(),
            sp.GetRequiredService<TelescopeProcedureResolver>(),
            sp.GetRequiredService<ITelescopeProcedureLauncher>(),
            sp.GetRequiredService<ProjectTelescopeAuthorizationReader>(),
            sp.GetRequiredService<Microsoft.AspNetCore.SignalR.IHubContext<IxvoRiaHub>>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<AutomaticGetReadyService>>() ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<AutomaticGetReadyService>.Instance));
        // Unlike the capability service, the reconciler gets the rig probe through GetService, so
        // it receives null when none is registered.
        services.AddScoped(sp => new TelescopeReadinessReconciler(
            sp.GetRequiredService<IxvoRia.Api.Data.IxvoRiaDbContext>(),
            sp.GetRequiredService<TelescopeProcedureResolver>(),
            sp.GetRequiredService<ProjectTelescopeAuthorizationReader>(),
            sp.GetRequiredService<IHubContext<IxvoRiaHub>>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<TelescopeReadinessReconciler>>() ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<TelescopeReadinessReconciler>.Instance,
            sp.GetService<IProjectRigCapabilityProbe>()));

        // Returns the same collection so registrations can be chained.
        return services;
    }
}
