/*
 * Wires the sequencing subsystem into dependency injection: per-backend device providers and their
 * capability registries, the catalogue of sequence actions, and the run engine. AddSequencing
 * calls its three private helpers in sequence and hands back the same collection. Several backends
 * register against each device interface, so the order of the AddSingleton calls sets the order in
 * which an IEnumerable of that interface is enumerated, while resolving a single instance yields
 * the last one added. The only database access here is the desired-state writer, which opens its
 * own scope for each write.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.Drivers.AsiAir.Sequencing;
using IxvoRia.Api.Drivers.Indigo;
using IxvoRia.Api.Drivers.Indigo.Sequencing;
using IxvoRia.Api.Drivers.Nina.Sequencing;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Drivers.StellaVita.Sequencing;
using IxvoRia.Api.Drivers.Workshop;
using IxvoRia.Api.Middleware;
using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Services.Projects;
using IxvoRia.Api.Services.Procedures;
using IxvoRia.Api.Services.Procedures.Actions;
using IxvoRia.Api.Services.Projects.Sequencing;
using IxvoRia.Api.Services.Projects.Sequencing.Actions;
using IxvoRia.Api.Services.Sequencing.Actions;
using IxvoRia.Api.Services.Sequencing.Scripting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace IxvoRia.Api.Services.Sequencing;

public static class SequencingServiceCollectionExtensions
{
    /// <summary>
    /// Returns the same collection so calls can be chained. Call it once: every AddSingleton
    /// appends, so a second call would register each provider and action twice.
    /// </summary>
    public static IServiceCollection AddSequencing(this IServiceCollection services)
    {
        AddDeviceCapabilities(services);
        AddActions(services);
        AddEngine(services);
        return services;
    }

    /// <summary>
    /// Forwards to IndigoControllerSettings.ReadSelection with the provider the INDI factories
    /// capture. The lookup runs whenever a provider invokes its Selection delegate, not when the
    /// service is registered.
    /// </summary>
    private static IndigoDeviceSelection ReadIndigoSelection(IServiceProvider sp, Guid controllerId)
        => IndigoControllerSettings.ReadSelection(sp, controllerId);

    private static void AddDeviceCapabilities(IServiceCollection services)
    {
        // Preview solve is app-level (no connected device); the Actions registry
        // resolves this single instance directly.
        services.AddSingleton<IPreviewPlateSolver, PreviewPlateSolver>();

        // NINA provider — wraps the bridged-device singleton, so it is correct regardless of
        // how many satellite bridges are connected.
        services.AddSingleton<IMountOpsProvider, NinaMountOpsProvider>();
        // NINA comes first in each device type's list. Enumerating ICameraOpsProvider yields NINA,
        // then ASI Air, then StellaVita, then INDI. Resolving a single ICameraOpsProvider returns
        // INDI, the last one added.
        services.AddSingleton<ICameraOpsProvider, NinaCameraOpsProvider>();
        services.AddSingleton<IFilterWheelOpsProvider, NinaFilterWheelOpsProvider>();
        services.AddSingleton<IGuidingOpsProvider, NinaGuidingOpsProvider>();
        services.AddSingleton<IFlatPanelOpsProvider, NinaFlatPanelOpsProvider>();

        // ── ASI Air satellite providers (direct JSON-RPC driver) ──
        services.AddSingleton<IMountOpsProvider, AsiAirMountOpsProvider>();
        services.AddSingleton<ICameraOpsProvider, AsiAirCameraOpsProvider>();
        services.AddSingleton<IGuidingOpsProvider, AsiAirGuidingOpsProvider>();
        // The NINA focuser is added here, inside the ASI Air block, which still makes it the first
        // focuser provider in enumeration order.
        services.AddSingleton<IFocuserOpsProvider, NinaFocuserOpsProvider>();
        services.AddSingleton<IFocuserOpsProvider, AsiAirFocuserOpsProvider>();

        // StellaVita supplies mount, camera, filter wheel and guiding providers only, with no
        // focuser or flat panel.
        services.AddSingleton<IMountOpsProvider, StellaVitaMountOpsProvider>();
        services.AddSingleton<ICameraOpsProvider, StellaVitaCameraOpsProvider>();
        services.AddSingleton<IFilterWheelOpsProvider, StellaVitaFilterWheelOpsProvider>();
        services.AddSingleton<IGuidingOpsProvider, StellaVitaGuidingOpsProvider>();

        // INDI providers — route per-op by the rig's chosen controller + device + profile
        // (IndigoDeviceSelection / IndigoControllerRegistry), so two INDI controllers drive
        // genuinely different hardware and same-type different-instance selection just works,
        // without ever resolving the (ambiguous) NINA bridged singleton.
        services.AddSingleton<ICameraOpsProvider>(sp => new IndigoCameraOpsProvider(sp.GetRequiredService<ILoggerFactory>()) { Selection = (Guid controllerId) => ReadIndigoSelection(sp, controllerId) });
        // Value-observation ingest suppression — one instance shared by the INDI
        // mount provider; skip-if-registered so a host pre-registration wins.
        services.TryAddSingleton<IndigoIngestSuppression>();
        // Each factory runs once, on first resolution, and captures sp. Every later Selection call
        // therefore reads through the same provider.
        services.AddSingleton<IGuidingOpsProvider>(sp => new IndigoGuidingOpsProvider(sp.GetRequiredService<ILoggerFactory>()) { Selection = (Guid controllerId) => ReadIndigoSelection(sp, controllerId) });
        services.AddSingleton<IFocuserOpsProvider>(sp => new IndigoFocuserOpsProvider(sp.GetRequiredService<ILoggerFactory>()) { Selection = (Guid controllerId) => ReadIndigoSelection(sp, controllerId) });
        services.AddSingleton<IFilterWheelOpsProvider>(sp => new IndigoFilterWheelOpsProvider(sp.GetRequiredService<ILoggerFactory>()) { Selection = (Guid controllerId) => ReadIndigoSelection(sp, controllerId) });
        // Only the mount provider receives Suppression. The factory runs lazily, so the TryAdd
        // above it is already in place when this resolves.
        services.AddSingleton<IMountOpsProvider>(sp => new IndigoMountOpsProvider(sp.GetRequiredService<ILoggerFactory>()) { Selection = (Guid controllerId) => ReadIndigoSelection(sp, controllerId), Suppression = sp.GetRequiredService<IndigoIngestSuppression>() });

        // Per-device-type registries — the generic, fully-routable selection context. Each
        // holds every provider of its type (NINA-bridged AND satellite).
        services.AddSingleton<TelescopeCapabilityRegistry<IMountOpsProvider>>();
        services.AddSingleton<TelescopeCapabilityRegistry<ICameraOpsProvider>>();
        services.AddSingleton<TelescopeCapabilityRegistry<IFilterWheelOpsProvider>>();
        services.AddSingleton<TelescopeCapabilityRegistry<IGuidingOpsProvider>>();
        services.AddSingleton<TelescopeCapabilityRegistry<IFocuserOpsProvider>>();
        // No INDI, ASI Air or StellaVita flat-panel provider is registered, so NINA's is the only
        // IFlatPanelOpsProvider registered here.
        services.AddSingleton<TelescopeCapabilityRegistry<IFlatPanelOpsProvider>>();

        // Registered as a concrete type after all providers and registries, though lazy resolution
        // makes its position in the list irrelevant.
        services.AddSingleton<SequencerCapabilities>();
    }

    private static void AddActions(IServiceCollection services)
    {
        // The codecs are added inside the factory, so they run once, on first resolution of
        // SequenceValueTypeRegistry. Every consumer then shares that filled registry.
        services.AddSingleton(_ =>
        {
            var registry = new SequenceValueTypeRegistry();
            ProjectSequenceValueCodecs.Register(registry);
            return registry;
        });
        // Every action is a singleton added under ISequenceAction, and enumeration follows the
        // order of these lines. Any state an action holds is shared across all runs.
        services.AddSingleton<ISequenceAction, StartAction>();
        services.AddSingleton<ISequenceAction, EndAction>();
        services.AddSingleton<ISequenceAction, SetVariableAction>();
        services.AddSingleton<ISequenceAction, AnnotationAction>();
        services.AddSingleton<ISequenceAction, IfAction>();
        services.AddSingleton<ISequenceAction, LoopAction>();
        services.AddSingleton<ISequenceAction, WaitAction>();
        services.AddSingleton<ISequenceAction, WaitUntilTimeAction>();
        services.AddSingleton<ISequenceAction, WaitUntilAltitudeAction>();
        services.AddSingleton<ISequenceAction, RunSequenceAction>();
        // The configured provider can only be resolved by its concrete type. ISiteLocationProvider
        // maps to the telescope-based one.
        services.AddSingleton<ConfiguredSiteLocationProvider>();
        services.AddSingleton<ISiteLocationProvider, TelescopeSiteLocationProvider>();
        // The script runners, Python detector and syntax checker are concrete singletons,
        // available to anything that asks for them by type.
        services.AddSingleton<JsScriptRunner>();
        services.AddSingleton<PythonDetector>();
        services.AddSingleton<PythonScriptRunner>();
        services.AddSingleton<ScriptSyntaxChecker>();
        services.AddSingleton<ISequenceAction, ScriptAction>();
        services.AddSingleton<ISequenceAction, SlewToCoordinatesAction>();
        services.AddSingleton<ISequenceAction, ParkMountAction>();
        services.AddSingleton<ISequenceAction, UnparkMountAction>();
        services.AddSingleton<ISequenceAction, GoHomeAction>();
        services.AddSingleton<ISequenceAction, SetTrackingAction>();
        services.AddSingleton<ISequenceAction, StopSlewAction>();
        services.AddSingleton<ISequenceAction, MeridianFlipWatcherAction>();
        services.AddSingleton<ISequenceAction, WaitToPassMeridianAction>();
        services.AddSingleton<ISequenceAction, ResumeSequenceAction>();
        services.AddSingleton<ISequenceAction, LegacyPerformMeridianFlipAction>();
        services.AddSingleton<ISequenceAction, TakeExposureAction>();
        services.AddSingleton<ICameraRotationMeasurementService, CameraRotationMeasurementService>();
        services.AddSingleton<ISequenceAction, CoolCameraAction>();
        services.AddSingleton<ISequenceAction, SetAndWaitCameraTemperatureAction>();
        services.AddSingleton<ISequenceAction, WaitForCameraTemperatureAction>();
        services.AddSingleton<ISequenceAction, WarmCameraAction>();
        services.AddSingleton<ISequenceAction, SelectFilterAction>();
        services.AddSingleton<ISequenceAction, RunAutofocusAction>();
        services.AddSingleton<ISequenceAction, MoveFocuserAction>();
        services.AddSingleton<ISequenceAction, FlatPanelOpenAction>();
        services.AddSingleton<ISequenceAction, FlatPanelCloseAction>();
        services.AddSingleton<ISequenceAction, FlatPanelLightOnAction>();
        services.AddSingleton<ISequenceAction, FlatPanelLightOffAction>();
        services.AddSingleton<ISequenceAction, StartGuidingAction>();
        services.AddSingleton<ISequenceAction, StopGuidingAction>();
        services.AddSingleton<ISequenceAction, DitherAction>();
        services.AddSingleton<ISequenceAction, ClearGuidingCalibrationAction>();
        // Adds the system clock only when no TimeProvider is registered yet, so a host that
        // registers its own clock earlier keeps it.
        services.TryAddSingleton(TimeProvider.System);

        services.AddSingleton<ProjectPlanExecutionCoordinator>();
        services.AddSingleton<ISequenceAction, ValidateProjectExecutionAction>();
        services.AddSingleton<IProjectCameraRotationMismatchHandler, ProjectCameraRotationMismatchHandler>();
        services.AddSingleton<ISequenceAction, CheckProjectCameraRotationAction>();
        services.AddSingleton<ISequenceAction, ProjectAllocationLoopAction>();
        services.AddSingleton<ISequenceAction, CaptureAllocatedProjectFrameAction>();
        services.AddSingleton<ISequenceAction, ProjectSafeIdleAction>();
        services.AddSingleton<IPolarAlignmentCheckStore, PolarAlignmentCheckStore>();
        // Explicit factory that hands the polar-alignment store and the TimeProvider resolved
        // above to TelescopeProcedureServices.
        services.AddSingleton<TelescopeProcedureServices>(sp => new(
            sp.GetRequiredService<IPolarAlignmentCheckStore>(),
            sp.GetRequiredService<TimeProvider>()));
        // Added under ISequenceAction like the others, but built by a factory from the shared
        // TelescopeProcedureServices instance.
        services.AddSingleton<ISequenceAction>(sp => new TelescopeGetReadyAction(
            sp.GetRequiredService<TelescopeProcedureServices>()));
        // The action registry and validator registry are singletons. Scoped services such as
        // SequenceRoleResolver must not be injected into them, because a singleton would hold one
        // scope's instance for its whole life.
        services.AddSingleton<SequenceActionRegistry>();
        services.AddSingleton<SequenceRoleSemanticValidatorRegistry>();
        services.AddSingleton<SystemSequenceSeeder>();
        services.AddScoped<SequenceRoleResolver>();
    }

    private static void AddEngine(IServiceCollection services)
    {
        // Graph validation, preflight, the feature gate, run events, capture tracking and the
        // interpreter live for the whole application. Launching is scoped per request or scope.
        services.AddSingleton<SequenceGraphValidator>();
        services.AddSingleton<SequenceRigPreflight>();                  // launch prerequisite preflight
        services.AddScoped<SequenceLaunchService>();
        services.AddSingleton<SequencerFeatureGate>();
        services.AddSingleton<SequenceRunEvents>();
        services.AddSingleton<ActiveCaptureRegistry>();
        services.AddSingleton<SequenceInterpreter>();
        // SequenceRunControl is a singleton, so it cannot take the scoped DbContext directly. It
        // receives a writer delegate that resolves one from a fresh scope on each write.
        services.AddSingleton<SequenceRunControl>(sp =>
        {
            var scopeFactory = sp.GetRequiredService<IServiceScopeFactory>();
            // The delegate receives the instance id, the state name and a cancellation token.
            // Enum.Parse throws for a name that is not a SequenceDesiredState member, before any
            // scope is opened.
            var writer = new SequenceDesiredStateWriter(async (instanceId, intent, ct) =>
            {
                // `intent` is the SequenceDesiredState name. Persisted via its own
                // scoped context.
                var desired = Enum.Parse<SequenceDesiredState>(intent);
                // The scope, and the DbContext it owns, lives only for this one write and is
                // disposed when the delegate returns.
                using var scope = scopeFactory.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
                // ExecuteUpdateAsync sends one UPDATE without loading or tracking the entity. If
                // no row has that id, nothing changes and no exception is raised.
                await db.SequenceInstances.Where(i => i.Id == instanceId)
                    .ExecuteUpdateAsync(s => s.SetProperty(i => i.DesiredState, desired), ct);
            });
            return new SequenceRunControl(writer, sp.GetRequiredService<ILogger<SequenceRunControl>>());
        });
        // Registered as scoped, so each scope that resolves ITaskHandler gets its own
        // SequenceRunTaskHandler instance.
        services.AddScoped<ITaskHandler, SequenceRunTaskHandler>();
    }
}
