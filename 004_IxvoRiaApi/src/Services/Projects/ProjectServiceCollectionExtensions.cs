/*
 * Registers the project scheduling, allocation, capture-attribution and recovery services with the
 * dependency injection container in one extension call. Shared state such as the scheduler signal,
 * scheduler state store, event hub object and coordinators lives in singletons, while services
 * that take the database context are scoped to one unit of work. Singletons that need scoped work
 * receive a scope factory instead of scoped services. Two hosted services run in the background:
 * the capture intent expiry service and the scheduler service.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Middleware;
using IxvoRia.Api.Services.Projects.Constraints;
using IxvoRia.Api.Services.Procedures;
using IxvoRia.Api.Services.Sequencing;
using IxvoRia.FeatureFlags;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging.Abstractions;

namespace IxvoRia.Api.Services.Projects;

public static class ProjectServiceCollectionExtensions
{
    /// <summary>
    /// Most registrations use Add rather than TryAdd, so calling this twice duplicates them; only
    /// the startup readiness and TimeProvider registrations are skipped when already present.
    /// </summary>
    public static IServiceCollection AddProjects(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.AddSingleton<IProjectsAvailability, CachedProjectsAvailability>();
        services.AddSingleton<ProjectsFeatureGate>();
        services.AddSingleton<ProjectSchedulerSignal>();
        // The two interface registrations forward to the one concrete singleton, so a wake raised
        // through IProjectSchedulerWakeSignal reaches the same object the scheduler receives as
        // IProjectSchedulerSignal; registering each interface with its own implementation type
        // would create separate instances.
        services.AddSingleton<IProjectSchedulerSignal>(static sp => sp.GetRequiredService<ProjectSchedulerSignal>());
        services.AddSingleton<IProjectSchedulerWakeSignal>(static sp => sp.GetRequiredService<ProjectSchedulerSignal>());
        // TryAdd keeps any registration made before this call, so the immediate readiness is used
        // only when nothing else supplies the interface.
        services.TryAddSingleton<ITaskRunnerStartupReadiness, ImmediateTaskRunnerStartupReadiness>();
        services.AddSingleton<ProjectSchedulerStateStore>();
        services.AddSingleton<ProjectEvents>();
        services.AddSingleton<IProjectRandomSource, ProjectRandomSource>();
        // Any TimeProvider registered earlier wins; otherwise every time-dependent service here
        // shares the system clock.
        services.TryAddSingleton(TimeProvider.System);
        // Both evaluators stay registered under the same interface, so resolving an enumerable of
        // it returns both in this order, while resolving a single instance returns only the last
        // one.
        services.AddSingleton<IProjectConstraintEvaluator, AltitudeWindowConstraintEvaluator>();
        services.AddSingleton<IProjectConstraintEvaluator, DarknessConstraintEvaluator>();
        services.AddSingleton<ProjectConstraintRegistry>();
        services.AddTelescopeProcedures();
        services.AddScoped<IRigSiteLocationProvider, EfRigSiteLocationProvider>();
        services.AddScoped<ProjectDefinitionValidator>();
        services.AddScoped<ProjectDefinitionWriter>();
        services.AddScoped<ProjectCapturePlanCompiler>();
        services.AddScoped<ProjectProgressService>();
        services.AddScoped<ProjectStatusReadService>();
        services.AddScoped<IProjectProgressInvalidator, ProjectProgressInvalidator>();
        services.AddScoped<ProjectAllocationService>();
        // Within one scope the interface resolves to the same instance as the concrete class, so
        // callers of either share its state for that unit of work.
        services.AddScoped<IProjectAllocationService>(static sp => sp.GetRequiredService<ProjectAllocationService>());
        services.AddScoped<ProjectExecutionFinalizer>();
        services.AddScoped<ProjectRetryPolicy>();
        // The factory runs at resolution time, so it can depend on the stop service and
        // acquisition launcher even though they are registered further down. The logger is
        // optional here: GetService returns null when none is available and the null logger is
        // used instead.
        services.AddScoped(sp => new ProjectRecoveryService(
            sp.GetRequiredService<IxvoRiaDbContext>(),
            sp.GetRequiredService<IProjectAcquisitionLauncher>(),
            sp.GetRequiredService<IProjectExecutionStopService>(),
            sp.GetRequiredService<ProjectExecutionFinalizer>(),
            sp.GetRequiredService<ProjectRetryPolicy>(),
            sp.GetRequiredService<IProjectsAvailability>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<ProjectRecoveryService>>() ??
                NullLogger<ProjectRecoveryService>.Instance,
            sp.GetRequiredService<ProjectEvents>()));

        services.AddScoped<IProjectExecutionStopService, ProjectExecutionStopService>();
        // Unlike the recovery service above, this factory requires a logger with
        // GetRequiredService, so resolution throws if no logger is registered.
        services.AddScoped<IProjectAcquisitionLauncher>(sp => new ProjectAcquisitionLauncher(
            sp.GetRequiredService<IxvoRiaDbContext>(),
            sp.GetRequiredService<SequenceRoleResolver>(),
            sp.GetRequiredService<SequenceRoleSemanticValidatorRegistry>(),
            sp.GetRequiredService<SequenceValueTypeRegistry>(),
            sp.GetRequiredService<SequencerCapabilities>(),
            sp.GetRequiredService<SequenceLaunchService>(),
            sp.GetRequiredService<ProjectExecutionFinalizer>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ProjectAcquisitionLauncher>>(),
            sp.GetRequiredService<ProjectRetryPolicy>(),
            sp.GetRequiredService<ProjectEvents>()));
        services.AddScoped(sp => new ProjectSafeIdleService(
            sp.GetRequiredService<IxvoRiaDbContext>(),
            sp.GetRequiredService<ITelescopeProcedureLauncher>(),
            sp.GetRequiredService<TelescopeProcedureResolver>(),
            sp.GetRequiredService<TimeProvider>()));
        services.AddScoped(sp => new ProjectTelescopeAuthorizationReader(
            sp.GetRequiredService<IxvoRiaDbContext>(),
            sp.GetRequiredService<TelescopeProcedureResolver>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<ProjectTelescopeAuthorizationReader>>() ??
                NullLogger<ProjectTelescopeAuthorizationReader>.Instance));
        services.AddScoped(sp => new ProjectSchedulerCoordinator(
            sp.GetRequiredService<IxvoRiaDbContext>(),
            sp.GetRequiredService<ProjectProgressService>(),
            sp.GetRequiredService<IProjectAssignmentReadinessService>(),
            sp.GetRequiredService<IProjectAllocationService>(),
            sp.GetRequiredService<IProjectAcquisitionLauncher>(),
            sp.GetRequiredService<IProjectExecutionStopService>(),
            sp.GetRequiredService<IProjectsAvailability>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ProjectSchedulerCoordinator>>(),
            sp.GetRequiredService<AutomaticGetReadyService>()));
        services.AddScoped(sp => new ProjectAssignmentReadinessService(
            sp.GetRequiredService<IxvoRiaDbContext>(),
            sp.GetRequiredService<SequencerCapabilities>(),
            sp.GetRequiredService<IProjectRigCapabilityProbe>(),
            sp.GetRequiredService<ProjectConstraintRegistry>(),
            sp.GetRequiredService<IRigSiteLocationProvider>(),
            sp.GetRequiredService<ProjectCapturePlanCompiler>(),
            sp.GetRequiredService<TelescopeProcedureResolver>(),
            sp.GetRequiredService<CustomProcedureSequenceCheck>()));
        // Forwards the interface to the concrete scoped instance, the same pattern as the
        // allocation service, so the scheduler coordinator and any direct users share one object
        // per scope.
        services.AddScoped<IProjectAssignmentReadinessService>(static sp =>
            sp.GetRequiredService<ProjectAssignmentReadinessService>());
        services.AddScoped<ProjectEligibilityInvalidator>();
        services.AddScoped<ProjectSessionLinkService>();
        services.AddScoped(sp => new ProjectCaptureIntentService(
            sp.GetRequiredService<IxvoRiaDbContext>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetRequiredService<IProjectProgressInvalidator>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ProjectCaptureIntentService>>()));
        // This service and the photo approval service below take the same five dependencies,
        // including the SignalR hub context and the wake signal.
        services.AddScoped(sp => new ProjectFrameAssessmentService(
            sp.GetRequiredService<IxvoRiaDbContext>(),
            sp.GetRequiredService<IHubContext<IxvoRiaHub>>(),
            sp.GetRequiredService<IProjectSchedulerWakeSignal>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetRequiredService<IProjectProgressInvalidator>()));
        services.AddScoped(sp => new PhotoApprovalService(
            sp.GetRequiredService<IxvoRiaDbContext>(),
            sp.GetRequiredService<IHubContext<IxvoRiaHub>>(),
            sp.GetRequiredService<IProjectSchedulerWakeSignal>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetRequiredService<IProjectProgressInvalidator>()));
        services.AddScoped(sp => new ProjectCaptureMatcher(
            sp.GetRequiredService<IxvoRiaDbContext>(),
            sp.GetRequiredService<ProjectSessionLinkService>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ProjectCaptureMatcher>>(),
            sp.GetRequiredService<IProjectSchedulerWakeSignal>(),
            sp.GetRequiredService<IProjectProgressInvalidator>()));
        // These singletons receive only a scope factory, since a singleton holding a scoped
        // service such as the database context would keep it alive past its scope.
        services.AddSingleton(sp => new ProjectCaptureAttributionCoordinator(
            sp.GetRequiredService<IServiceScopeFactory>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ProjectCaptureAttributionCoordinator>>()));
        services.AddSingleton(sp => new ProjectFrameAssessmentCoordinator(
            sp.GetRequiredService<IServiceScopeFactory>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ProjectFrameAssessmentCoordinator>>()));
        services.AddSingleton(sp => new ProjectCaptureIntentExpiryService(
            sp.GetRequiredService<IServiceScopeFactory>(),
            sp.GetRequiredService<IProjectSchedulerWakeSignal>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ProjectCaptureIntentExpiryService>>()));
        // The hosted service is resolved from the singleton registration, so the host runs the
        // same instance that other code gets by type instead of building a second one.
        services.AddHostedService(static sp => sp.GetRequiredService<ProjectCaptureIntentExpiryService>());
        services.AddSingleton<IProjectRigCapabilityProbe>(sp => new ProjectRigCapabilityProbe(
            sp.GetRequiredService<SequencerCapabilities>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ProjectRigCapabilityProbe>>()));
        // The scheduler is built directly inside the hosted-service factory and not registered
        // under its own type, so it cannot be resolved elsewhere; its logger falls back to the
        // null logger when none is available.
        services.AddHostedService(sp => new ProjectSchedulerService(
            sp.GetRequiredService<IServiceScopeFactory>(),
            sp.GetRequiredService<IProjectSchedulerSignal>(),
            sp.GetRequiredService<IFeatureFlagService>(),
            sp.GetRequiredService<ITaskRunnerStartupReadiness>(),
            sp.GetRequiredService<ProjectSchedulerStateStore>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<ProjectSchedulerService>>() ??
                NullLogger<ProjectSchedulerService>.Instance));

        // Returning the collection lets further registrations be chained after this call.
        return services;
    }
}
