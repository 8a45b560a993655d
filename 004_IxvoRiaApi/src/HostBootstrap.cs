/*
 * Configures logging, registers the application's services, brings the SQLite database up to date
 * and repairs stored data before the host starts, and then wires the HTTP pipeline. Build is one
 * linear pass. It creates a Serilog logger that writes to the system directory, then fills the
 * service container. A single scope then runs migrations, repairs, version bumps and bucket
 * cleanup in a fixed order, and writes database-stored user settings over the bound options.
 * Hosted services registered here only start once the caller runs the returned application, so the
 * maintenance steps run without them.
 */
using System.Diagnostics;
using IxvoRia.Api.Configuration;
using IxvoRia.Api.Data;
using IxvoRia.Api.Drivers;
using IxvoRia.Api.Drivers.AsiAir;
using IxvoRia.Api.Drivers.Collimation;
using IxvoRia.Api.Drivers.Collimation.AsiAir;
using IxvoRia.Api.Drivers.Collimation.Indigo;
using IxvoRia.Api.Drivers.Collimation.Nina;
using IxvoRia.Api.Drivers.Indigo;
using IxvoRia.Api.Drivers.Indigo.Autofocus;
using IxvoRia.Api.Drivers.Nina;
using IxvoRia.Api.Drivers.Workshop;
using IxvoRia.Api.Drivers.StellaVita;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Middleware;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using IxvoRia.Api.Services.Collimation;
using IxvoRia.Api.Services.RcAstro;
using IxvoRia.Api.Services.Projects;
using IxvoRia.Api.Services.Provisioning;
using IxvoRia.Api.Services.Sequencing;
using IxvoRia.FeatureFlags;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using tusdotnet;
using Serilog;

namespace IxvoRia.Api;

/// <summary>
/// Builds the IxvoRia <see cref="WebApplication"/> host: logging, service container,
/// startup database maintenance and the middleware pipeline.
/// </summary>
public static class HostBootstrap
{
    /// <summary>
    /// Assembles the service container, runs the startup database migrations and repairs,
    /// and configures the middleware pipeline for one IxvoRia process.
    /// </summary>
    public static WebApplication Build(string[] args)
    {

        // Log to a stable location in the system directory rather than a path relative to
        // whatever directory the host happens to start in.
        var systemPath = AppSettings.DefaultSystemPath;
        // The log and the database both sit under AppSettings.DefaultSystemPath. CreateDirectory
        // does nothing when the folder already exists, so repeated starts need no existence check.
        var logPath = Path.Combine(systemPath, "ixvoria.log");
        Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);

        // Start each run with an empty log file.
        try
        {
            // Writing an empty string truncates the previous run's log. Both catches leave the old
            // content in place and let startup continue instead of failing over the log file.
            File.WriteAllText(logPath, string.Empty);
        }
        catch (IOException)
        {
            // The file may be in use; keep appending to it.
        }
        catch (UnauthorizedAccessException)
        {
            // Not writable; the sink reports its own failures.
        }

        // Debug and above goes to both the console and the file, except the ASP.NET Core and EF
        // Core categories, which log only Warning and above. The file cap is 1024 × 1024 × 1024
        // bytes (1 GiB). Rolling is not enabled, so once a run fills the file the sink writes
        // nothing more to it for the rest of that run.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .MinimumLevel.Override("Microsoft.AspNetCore", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.EntityFrameworkCore", Serilog.Events.LogEventLevel.Warning)
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(logPath,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1024 * 1024 * 1024)
            .CreateLogger();

        // A null ContentRootPath keeps the default content root. The content root also decides
        // where the sky catalogue below is read from, because that path is built from
        // ContentRootPath.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            // Under the desktop launcher we run from a bundled folder, not the process
            // working directory — this makes bare "wwwroot" / relative paths resolve.
            ContentRootPath = RuntimeEnvironment.IsDesktop ? AppContext.BaseDirectory : null
        });
        // Replaces the default logging providers, so framework and application ILogger output both
        // flow into the Serilog logger created above.
        builder.Host.UseSerilog();

        // Bind IxvoRia config, falling back to the default data path for downloads.
        var appSettings = builder.Configuration.GetSection("IxvoRia").Get<AppSettings>() ?? new AppSettings();
        // This eagerly bound copy is used only while building: the Kestrel port, the bind mode and
        // the licensing URL below read it. It is a separate object from the options instance that
        // services receive, so the database overrides applied at the end do not reach it.
        if (string.IsNullOrEmpty(appSettings.DownloadBasePath))
            appSettings.DownloadBasePath = AppSettings.DefaultDataPath;
        // The options delegate binds the same section again and applies the same download-path
        // default, so injected IOptions<AppSettings> match the local copy at process start.
        builder.Services.Configure<AppSettings>(opts =>
        {
            builder.Configuration.GetSection("IxvoRia").Bind(opts);
            if (string.IsNullOrEmpty(opts.DownloadBasePath))
                opts.DownloadBasePath = AppSettings.DefaultDataPath;
        });

        // Database — lives in the system directory next to the log.
        var dbPath = Path.Combine(systemPath, "ixvoria.db");
        Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);
        // Three minutes becomes a 180-second SQLite command timeout through (int)TotalSeconds.
        var sqliteLockWait = TimeSpan.FromMinutes(3);
        // AddDbContext registers the context as scoped by default, which is why the startup
        // maintenance further down opens its own scope to obtain one.
        builder.Services.AddDbContext<IxvoRiaDbContext>(opts =>
        {
            // A long command timeout lets long-running writes wait for the lock instead of
            // failing with "database is locked".
            opts.UseSqlite($"Data Source={dbPath}", sqlite => sqlite.CommandTimeout((int)sqliteLockWait.TotalSeconds));
            opts.AddInterceptors(new SqliteWalInterceptor());
            // Only this one EF Core model warning about required navigations combined with query
            // filters is silenced; every other warning keeps its default handling.
            opts.ConfigureWarnings(w =>
                w.Ignore(CoreEventId.PossibleIncorrectRequiredNavigationWithQueryFilterInteractionWarning));
        });

        // Only [Required] makes a body field required: the request records were written without a
        // nullable context (one file opts in with #nullable enable), so a non-nullable string such
        // as an alias the action defaults is optional, as their comments say.
        var controllersBuilder = builder.Services.AddControllers(o => o.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true)
            .AddJsonOptions(opts => opts.JsonSerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter()));

        // Adds this assembly explicitly to MVC's application parts, so its controllers are
        // discovered under the desktop runtime; elsewhere default discovery is left as it is.
        if (RuntimeEnvironment.IsDesktop)
            controllersBuilder.AddApplicationPart(typeof(HostBootstrap).Assembly);

        // Registers the OpenAPI document generator; the document is only mapped to a URL in
        // development, further down.
        builder.Services.AddOpenApi();
        // Session and calibration exports can be large.
        builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(opts =>
        {
            // Raising all three form limits to their type maximums leaves multipart uploads
            // bounded only by Kestrel's request body size, which is lifted as well.
            opts.MultipartBodyLengthLimit = long.MaxValue;
            opts.ValueLengthLimit = int.MaxValue;
            opts.MultipartHeadersLengthLimit = int.MaxValue;
        });

        // On macOS and Windows the host listens on a fixed port, on all interfaces or
        // loopback only depending on settings. Everything else keeps the default binding.
        builder.WebHost.ConfigureKestrel(opts =>
        {
            // Default 30 MB request cap rejected large session and calibration exports.
            opts.Limits.MaxRequestBodySize = null;
            // Only these two platforms get an explicit endpoint. The port starts from HttpPort, or
            // 9123 when that is unset, and Kestrel listens on the value
            // PortAllocator.ResolveListenPort returns. BindAllInterfaces picks ListenAnyIP (every
            // address) over ListenLocalhost (loopback only).
            if (RuntimeEnvironment.Platform is PlatformKind.MacOS or PlatformKind.Windows)
            {
                var port = PortAllocator.ResolveListenPort(appSettings.HttpPort ?? 9123);
                if (appSettings.BindAllInterfaces) opts.ListenAnyIP(port);
                else opts.ListenLocalhost(port);
            }
        });

        // Enums are sent as names on the hub, just as the controller JSON options do. For example,
        // ThumbnailStatus.None goes out as "None" rather than 0, so clients see one format on both
        // channels.
        builder.Services.AddSignalR()
            .AddJsonProtocol(opts => opts.PayloadSerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter()));

        // A single default policy with two fixed local origins. ASP.NET Core CORS does not allow
        // AllowCredentials together with AllowAnyOrigin, so the origins must be listed. A page
        // from any other origin gets no CORS headers.
        builder.Services.AddCors(opts => opts.AddDefaultPolicy(policy =>
            policy.WithOrigins("http://localhost:5173", "http://localhost:3000")
                .AllowAnyHeader().AllowAnyMethod().AllowCredentials()));

        // The unnamed factory client serves consumers that do not ask for a named configuration;
        // the named clients below carry their own timeouts.
        builder.Services.AddHttpClient();

        // Dedicated named client for the sky-survey image service, so survey HTTP
        // tuning doesn't leak into every other consumer.
        builder.Services.AddHttpClient("SkySurveyImage", client =>
        {
            // Five minutes for one survey image request, well above HttpClient's 100-second
            // default.
            client.Timeout = TimeSpan.FromMinutes(5);
        });
        // The options are registered as a ready-made singleton instance rather than through
        // IOptions, so the service receives exactly these paths. The cache lives under the system
        // directory, and the catalogue file comes from the content root's wwwroot.
        builder.Services.AddSingleton(new SkySurveyImageOptions
        {
            CacheDirectory = Path.Combine(AppSettings.DefaultSystemPath, "sky-survey"),
            CataloguePath = Path.Combine(builder.Environment.ContentRootPath, "wwwroot", "data", "sky", "dso.json")
        });
        builder.Services.AddSingleton<SkySurveyImageService>();
        // The singleton is registered first and then hosted through a factory that resolves it, so
        // the background loop and every injected consumer share one instance;
        // AddHostedService<T>() on its own would construct a second one. Most hosted services
        // below follow the same pattern.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<SkySurveyImageService>());

        // HiPS tile sampler for the sky survey, with its own client and tile cache.
        builder.Services.AddHttpClient("SkySurveyHips", client => client.Timeout = TimeSpan.FromMinutes(2));
        // The tile cache is nested under the same sky-survey folder as the image cache, in its own
        // subfolder.
        builder.Services.AddSingleton(new SkySurveyHipsOptions
        {
            CacheDirectory = Path.Combine(AppSettings.DefaultSystemPath, "sky-survey", "hips", "dss2-color")
        });
        builder.Services.AddSingleton<SkySurveyHipsService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<SkySurveyHipsService>());

        // NetBird client service: the client runs on the desktop host and wherever mesh
        // remote access is supported; route sync only where mesh remote access is supported.
        var supportsMesh = RuntimeEnvironment.SupportsMeshRemoteAccess;
        builder.Services.AddSingleton<NetBirdClientService>();
        if (supportsMesh || RuntimeEnvironment.IsDesktop)
            builder.Services.AddHostedService(sp => sp.GetRequiredService<NetBirdClientService>());

        // The API and route-sync services are registered on every platform, so anything that
        // injects them resolves even where they are never started as background services.
        builder.Services.AddSingleton<NetBirdApiService>();
        builder.Services.AddSingleton<NetBirdRouteSyncService>();
        if (supportsMesh)
            builder.Services.AddHostedService(sp => sp.GetRequiredService<NetBirdRouteSyncService>());

        // Tailscale client service, same split as NetBird.
        builder.Services.AddSingleton<TailscaleApiService>();
        builder.Services.AddSingleton<TailscaleClientService>();
        builder.Services.AddSingleton<TailscaleRouteSyncService>();

        if (supportsMesh || RuntimeEnvironment.IsDesktop)
            builder.Services.AddHostedService(sp => sp.GetRequiredService<TailscaleClientService>());
        if (supportsMesh)
            builder.Services.AddHostedService(sp => sp.GetRequiredService<TailscaleRouteSyncService>());

        // Proxy that rebroadcasts LAN discovery announcements (see DiscoveryProxyService).
        builder.Services.AddSingleton<DiscoveryProxyService>();
        // Hosted only where mesh remote access is supported. AsiAirDiscoveryProxyService further
        // down, by contrast, is hosted on every platform.
        if (supportsMesh)
            builder.Services.AddHostedService(sp => sp.GetRequiredService<DiscoveryProxyService>());

        builder.Services.AddSingleton<WorkshopJobService>();

        // Shared ASIAIR frame-snap, tilt and backfocus services.
        builder.Services.AddSingleton<AsiAirFrameSnapService>();
        builder.Services.AddSingleton<AsiAirTiltCheckService>();
        builder.Services.AddSingleton<AsiAirBackfocusCheckService>();

        // The AsiAirFrameSnapService instance is also exposed as an IFrameCaptureService.
        // IFrameCaptureService, ITiltCheckService, IBackfocusCheckService and
        // IAutofocusInspectionService each get several registrations. Resolving one of these
        // interfaces alone returns the last registration, while resolving IEnumerable of it
        // returns them all in registration order.
        builder.Services.AddSingleton<IFrameCaptureService>(sp => sp.GetRequiredService<AsiAirFrameSnapService>());

        // Shared download governor: a single permit on Raspberry Pi, two elsewhere.
        FrameDownloadThrottle.Configure(RuntimeEnvironment.IsRaspberryPi ? 1 : 2);
        // Configure runs before Shared is read, and the configured Shared instance is the one
        // NinaFrameCaptureService and IndigoFrameCaptureService receive from the container.
        builder.Services.AddSingleton(FrameDownloadThrottle.Shared);

        // NINA frame capture.
        builder.Services.AddSingleton<NinaFrameCaptureService>(sp => new NinaFrameCaptureService(
            sp.GetRequiredService<ILoggerFactory>().CreateLogger<NinaFrameCaptureService>(),
            sp.GetRequiredService<FrameDownloadThrottle>()));
        builder.Services.AddSingleton<IFrameCaptureService>(sp => sp.GetRequiredService<NinaFrameCaptureService>());

        // INDIGO frame capture, tilt and backfocus checks. The device selection is read
        // fresh per use so changes made on another connection are picked up.
        builder.Services.AddSingleton(sp => new IndigoFrameCaptureService(
            sp.GetRequiredService<ILoggerFactory>().CreateLogger<IndigoFrameCaptureService>(),
            ctrlId => IndigoControllerSettings.ReadSelection(sp, ctrlId),
            sp.GetRequiredService<IndigoIngestSuppression>(),
            sp.GetRequiredService<FrameDownloadThrottle>()));
        // The INDIGO tilt, backfocus and collimation services below all receive this same
        // IndigoFrameCaptureService instance. Each also gets the ReadSelection delegate, which
        // closes over the root provider sp rather than a request scope. IndigoIngestSuppression,
        // which the capture factory needs, is registered further down; factories only run on first
        // resolve, so that later registration is enough.
        builder.Services.AddSingleton<IFrameCaptureService>(sp => sp.GetRequiredService<IndigoFrameCaptureService>());
        builder.Services.AddSingleton<IndigoTiltCheckService>(sp => new IndigoTiltCheckService(
            sp.GetRequiredService<IndigoFrameCaptureService>(),
            sp.GetRequiredService<ILogger<IndigoTiltCheckService>>(),
            ctrlId => IndigoControllerSettings.ReadSelection(sp, ctrlId)));
        builder.Services.AddSingleton<ITiltCheckService>(sp => sp.GetRequiredService<IndigoTiltCheckService>());
        builder.Services.AddSingleton<IndigoBackfocusCheckService>(sp => new IndigoBackfocusCheckService(
            sp.GetRequiredService<IndigoFrameCaptureService>(),
            sp.GetRequiredService<ILogger<IndigoBackfocusCheckService>>(),
            ctrlId => IndigoControllerSettings.ReadSelection(sp, ctrlId)));
        builder.Services.AddSingleton<IBackfocusCheckService>(sp => sp.GetRequiredService<IndigoBackfocusCheckService>());
        builder.Services.AddSingleton<NinaTiltCheckService>();
        builder.Services.AddSingleton<ITiltCheckService>(sp => sp.GetRequiredService<NinaTiltCheckService>());
        builder.Services.AddSingleton<NinaBackfocusCheckService>();
        builder.Services.AddSingleton<IBackfocusCheckService>(sp => sp.GetRequiredService<NinaBackfocusCheckService>());
        // The AsiAir tilt and backfocus services are registered last for their interfaces, so a
        // plain ITiltCheckService or IBackfocusCheckService resolves to them; all three
        // implementations remain available through IEnumerable.
        builder.Services.AddSingleton<ITiltCheckService>(sp => sp.GetRequiredService<AsiAirTiltCheckService>());
        builder.Services.AddSingleton<IBackfocusCheckService>(sp => sp.GetRequiredService<AsiAirBackfocusCheckService>());

        // Autofocus inspection.
        builder.Services.AddSingleton<IAutofocusInspectionService>(sp =>
            new NinaAutofocusInspectionService(sp.GetRequiredService<ILogger<NinaAutofocusInspectionService>>()));
        builder.Services.AddSingleton<IAutofocusInspectionService>(sp => new IndigoAutofocusInspectionService(
            sp.GetRequiredService<ILogger<IndigoAutofocusInspectionService>>(),
            ctrlId => IndigoControllerSettings.ReadSelection(sp, ctrlId)));
        // Each closed generic is a separate registration, so the four capability registries are
        // independent singletons.
        builder.Services.AddSingleton<TelescopeCapabilityRegistry<IAutofocusInspectionService>>();
        builder.Services.AddSingleton<TelescopeCapabilityRegistry<IFrameCaptureService>>();
        builder.Services.AddSingleton<TelescopeCapabilityRegistry<ITiltCheckService>>();
        builder.Services.AddSingleton<TelescopeCapabilityRegistry<IBackfocusCheckService>>();

        builder.Services.AddSequencing();
        builder.Services.AddProjects();
        // ASIAIR mesh proxy, hosted on the desktop only.
        builder.Services.AddSingleton<AsiAirMeshProxyService>();
        if (RuntimeEnvironment.IsDesktop)
            builder.Services.AddHostedService(sp => sp.GetRequiredService<AsiAirMeshProxyService>());

        // Rebroadcast ASIAIR discovery to the LAN — see AsiAirDiscoveryProxyService.
        builder.Services.AddSingleton<AsiAirDiscoveryProxyService>();
        // Unlike DiscoveryProxyService, this proxy is hosted regardless of mesh support or desktop
        // mode.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<AsiAirDiscoveryProxyService>());

        // Licensing.
        builder.Services.AddSingleton<LicenseService>();
        // The same LicenseService instance runs as a background service and also serves as the
        // ILicenseKeyProvider.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<LicenseService>());
        builder.Services.AddSingleton<SupportProxyService>();
        builder.Services.AddSingleton<TrialProxyService>();
        builder.Services.AddSingleton<ILicenseKeyProvider>(sp => sp.GetRequiredService<LicenseService>());
        builder.Services.AddFeatureFlags(builder.Configuration);
        // PostConfigure runs after every Configure for FeatureFlagOptions, including any binding
        // AddFeatureFlags sets up, so these values only fill fields that are still empty. The
        // licensing URL is read from the eagerly bound appSettings, so it reflects configuration
        // sources, not database settings.
        builder.Services.PostConfigure<FeatureFlagOptions>(opts =>
        {
            // Default the license-sync endpoint to the configured licensing server;
            // an explicit feature-flag value still wins.
            if (string.IsNullOrEmpty(opts.LicensingServerUrl))
                opts.LicensingServerUrl = appSettings.LicensingServerUrl;
            // The cache file defaults to the system directory, beside the log and the database.
            if (string.IsNullOrEmpty(opts.CacheFilePath))
                opts.CacheFilePath = Path.Combine(AppSettings.DefaultSystemPath, "feature-flags.cache.json");
        });

        builder.Services.AddSingleton<UpdateService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<UpdateService>());

        // Optional / updatable tools.
        builder.Services.AddSingleton<ToolProvisioner>();
        builder.Services.AddSingleton(OptionalToolEnvironment.Current());
        builder.Services.AddHttpClient("optional-tools", client =>
        {
            // An infinite timeout leaves tool downloads unbounded in time; a request ends only
            // when it completes or its cancellation token fires. The User-Agent is added to every
            // request made through this named client.
            client.Timeout = Timeout.InfiniteTimeSpan;
            client.DefaultRequestHeaders.UserAgent.ParseAdd("IxvoRia-OptionalTools/1.0");
        });
        builder.Services.AddSingleton<IOptionalToolProcessRunner, OptionalToolProcessRunner>();
        builder.Services.AddSingleton<GraxpertToolInstaller>();
        // Each installer is registered under its concrete type and again as IOptionalToolInstaller
        // through the same instance, so IEnumerable<IOptionalToolInstaller> yields both
        // GraxpertToolInstaller and RcAstroToolInstaller.
        builder.Services.AddSingleton<IOptionalToolInstaller>(sp => sp.GetRequiredService<GraxpertToolInstaller>());
        builder.Services.AddSingleton<OptionalToolRegistry>();
        builder.Services.AddSingleton<IGraxpertBackgroundExtractor, GraxpertBackgroundExtractor>();
        builder.Services.AddSingleton<IRcAstroProcess, RcAstroProcess>();
        builder.Services.AddSingleton<IRcAstroCli, RcAstroCli>();
        builder.Services.AddSingleton<RcAstroToolInstaller>();
        builder.Services.AddSingleton<IOptionalToolInstaller>(sp =>
            sp.GetRequiredService<RcAstroToolInstaller>());
        // Dependency provisioning is hosted only on desktop, while the star-catalog provisioning
        // below is hosted on every platform.
        if (RuntimeEnvironment.IsDesktop)
            builder.Services.AddHostedService<DependencyProvisioningService>();

        // Star-catalog provisioning.
        builder.Services.AddSingleton<GaiaCatalogProvisioner>();
        builder.Services.AddHostedService<StarCatalogProvisioningService>();

        // Storage paths and storage-mode migration.
        builder.Services.AddSingleton<IStoragePathResolver, StoragePathResolver>();
        builder.Services.AddSingleton<StorageMigrationService>();

        // SMB connections.
        builder.Services.AddSingleton<ISmbConnectionManager, SmbConnectionManager>();
        builder.Services.AddSingleton<ISmbConnectionPool, SmbConnectionPool>();

        // Telescope drivers.
        builder.Services.AddSingleton<ITelescopeDriver, AsiAirDriver>();
        builder.Services.AddSingleton<ITelescopeDriver, StellaVitaDriver>();
        builder.Services.AddSingleton<ITelescopeDriver, NinaDriver>();
        builder.Services.AddSingleton<ITelescopeDriver, IndigoDriver>();

        // Telescope detectors.
        builder.Services.AddSingleton<ITelescopeDetector, AsiAirDetector>();
        builder.Services.AddSingleton<ITelescopeDetector, IndigoDetector>();
        builder.Services.AddSingleton<ITelescopeDetector, StellaVitaDetector>();
        builder.Services.AddSingleton<ITelescopeDetector>(_ => new NinaDetector(null, NinaDriver.DefaultApiPort));

        // The registry's position does not affect how it is built, but the registration order
        // above sets the order in which the four drivers and four detectors appear when injected
        // as IEnumerable.
        builder.Services.AddSingleton<ITelescopeDriverRegistry, TelescopeDriverRegistry>();

        // NINA image ingest.
        builder.Services.AddSingleton<NinaImageSyncService>();
        // One NinaImageSyncService instance serves both as INinaImageIngestQueue and as the hosted
        // service.
        builder.Services.AddSingleton<INinaImageIngestQueue>(sp => sp.GetRequiredService<NinaImageSyncService>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<NinaImageSyncService>());

        // INDIGO image ingest, same wiring as NINA.
        builder.Services.AddSingleton<IndigoImageSyncService>();
        builder.Services.AddSingleton<IIndigoImageIngestQueue>(sp => sp.GetRequiredService<IndigoImageSyncService>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<IndigoImageSyncService>());
        // TryAddSingleton: tests may supply their own suppression ahead of this registration.
        builder.Services.TryAddSingleton<IndigoIngestSuppression>();

        // Collimation controllers.
        builder.Services.AddSingleton<ICollimationController, AsiAirCollimationController>();
        builder.Services.AddSingleton<ICollimationController, NinaCollimationController>();
        builder.Services.AddSingleton<ICollimationController>(sp =>
            new IndigoCollimationController(
                sp.GetRequiredService<IndigoFrameCaptureService>(),
                ctrlId => IndigoControllerSettings.ReadSelection(sp, ctrlId)));
        // All three ICollimationController implementations are registered above, and the
        // IndigoCollimationController factory reuses the singleton IndigoFrameCaptureService.
        builder.Services.AddSingleton<ICollimationControllerRegistry, CollimationControllerRegistry>();

        builder.Services.AddSingleton<ICollimationAdvisor, GeometricCollimationAdvisor>();

        // Collimation session orchestration.
        builder.Services.AddSingleton<CollimationSessionManager>();
        builder.Services.AddSingleton<FitsImageService>();
        builder.Services.AddSingleton<PhotoProcessingService>();

        builder.Services.AddSingleton<ISpccCatalogService, SpccCatalogService>();

        builder.Services.AddSingleton<MasterGenerationService>();
        builder.Services.AddSingleton<SirilProcessingService>();
        builder.Services.AddSingleton<IFilenameParserService, FilenameParserService>();

        // Channel resolution: the resolver is scoped, the catalog a singleton.
        builder.Services.AddScoped<IChannelResolver, ChannelResolver>();
        // Because IChannelResolver is scoped, a singleton cannot take it through its constructor.
        // The startup channel backfill below uses the singleton IChannelCatalog instead.
        builder.Services.AddSingleton<IChannelCatalog, ChannelCatalog>();
        builder.Services.AddSingleton<SessionLockManager>();

        builder.Services.AddSingleton<IPhotoIngestionService, PhotoIngestionService>();
        builder.Services.AddSingleton<FileDownloadService>();
        builder.Services.AddSingleton<IFileDownloadService>(sp => sp.GetRequiredService<FileDownloadService>());
        // Scoped handlers must be resolved from a scope to get per-scope instances; they are not
        // meant to be held by the singleton TaskRunnerService directly.
        builder.Services.AddScoped<ManualUploadProcessor>();
        builder.Services.AddScoped<ITaskHandler, UnpackArchiveTaskHandler>();
        builder.Services.AddScoped<HierarchicalDeletionService>();
        builder.Services.AddScoped<ControllerFileDeletionService>();
        builder.Services.AddScoped<ITaskHandler, CleanupTaskHandler>();
        builder.Services.AddScoped<ITaskHandler, InstallDependenciesTaskHandler>();
        builder.Services.AddScoped<ITaskHandler, InstallOptionalToolTaskHandler>();
        builder.Services.AddScoped<ITaskHandler, StarCatalogTaskHandler>();
        builder.Services.AddScoped<ITaskHandler, MasterGenerationTaskHandler>();
        builder.Services.AddScoped<ITaskHandler, StackProcessingTaskHandler>();
        builder.Services.AddScoped<ITaskHandler, LiveStackTaskHandler>();
        builder.Services.AddScoped<ITaskHandler, CameraRotationValidationTaskHandler>();
        builder.Services.AddScoped<DuplicateCleanupTaskHandler>();
        // DuplicateCleanupTaskHandler can be resolved by its own type and as one of the
        // ITaskHandler entries, and within one scope both return the same instance.
        builder.Services.AddScoped<ITaskHandler>(sp => sp.GetRequiredService<DuplicateCleanupTaskHandler>());
        builder.Services.AddSingleton<TaskRunnerService>();
        builder.Services.AddSingleton<LiveStackCoordinator>();
        builder.Services.AddSingleton<ILiveStackNotifier>(sp => sp.GetRequiredService<LiveStackCoordinator>());
        // One TaskRunnerService instance sits behind ITaskQueue, ITaskRunnerStartupReadiness and
        // the hosted service.
        builder.Services.AddSingleton<ITaskQueue>(sp => sp.GetRequiredService<TaskRunnerService>());
        builder.Services.AddSingleton<ITaskRunnerStartupReadiness>(sp => sp.GetRequiredService<TaskRunnerService>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<TaskRunnerService>());
        builder.Services.AddSingleton<TusUploadService>();
        builder.Services.AddHostedService<UploadJanitorService>();

        // Live-telemetry transport.
        builder.Services.AddSingleton<ITelescopeEventSink, SignalRTelescopeEventSink>();
        builder.Services.AddSingleton<GuideStepBuffer>();
        builder.Services.AddSingleton<IGuidingTelemetrySink, GuidingTelemetrySink>();
        builder.Services.AddSingleton<GuideStarStateStore>();
        builder.Services.AddSingleton<AutorunStateStore>();
        // INDIGO controller settings. Scoped because it needs the request-scoped IxvoRiaDbContext.
        builder.Services.AddScoped<IIndigoControllerSettings, IndigoControllerSettings>();
        builder.Services.AddSingleton<AsiAirEventDispatcher>();
        builder.Services.AddSingleton<IAsiAirConnectionRegistry>(sp => new AsiAirConnectionRegistry(
            sp.GetRequiredService<ILoggerFactory>(),
            sp.GetRequiredService<AsiAirEventDispatcher>(),
            sp.GetRequiredService<ITelescopeEventSink>()));

        builder.Services.AddHostedService<TelescopeLiveTelemetryService>();

        builder.Services.AddSingleton<GuideStreamSubscriberRegistry>();
        builder.Services.AddSingleton<AsiAirGuideStreamService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<AsiAirGuideStreamService>());

        // Network discovery of photo servers and SMB shares.
        builder.Services.AddSingleton<INetworkDiscoveryService, NetworkDiscoveryService>();
        // The hosted service is obtained by casting the INetworkDiscoveryService singleton, so the
        // two are one instance. The cast throws InvalidCastException if the interface is ever
        // mapped to another type.
        builder.Services.AddHostedService(sp => (NetworkDiscoveryService)sp.GetRequiredService<INetworkDiscoveryService>());

        // Download service
        builder.Services.AddHostedService(sp => sp.GetRequiredService<FileDownloadService>());

        // SMB file watcher
        builder.Services.AddSingleton<SmbWatcherService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<SmbWatcherService>());

        builder.Services.AddHostedService<ThumbnailGenerationService>();
        builder.Services.AddHostedService<PhotoFolderMigrationService>();

        // Photo metadata indexing
        builder.Services.AddScoped<TelescopeFrameIdentityService>();
        builder.Services.AddHostedService<MetadataIndexingService>();

        builder.Services.AddSingleton<CollaborationUploadClient>();
        builder.Services.AddHostedService<CollaborationMatchService>();
        builder.Services.AddHostedService<SessionReindexService>();
        builder.Services.AddHostedService<ChannelRehomeService>();

        // Build freezes the container, so every registration has to come before this call. The
        // host is not started yet, so no hosted service runs during the maintenance below.
        var app = builder.Build();

        // Startup database maintenance.
        using (var scope = app.Services.CreateScope())
        {
            // Every step below shares this one context and its change tracker, and the scope is
            // disposed when maintenance ends. cleanupSw spans all phases through the empty-bucket
            // cleanup.
            var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
            var cleanupSw = Stopwatch.StartNew();

            var sw = Stopwatch.StartNew();
            // Pending migrations are applied before any table is read, so each later query sees
            // the current schema.
            db.Database.Migrate();
            LogStartupPhase("Migrate", sw);

            sw = Stopwatch.StartNew();
            var repair = new SequenceDefinitionRepair(app.Services.GetRequiredService<ILogger<SequenceDefinitionRepair>>());
            // The five repair passes run one after another in this order, each blocking until it
            // finishes; their counts only feed the log line.
            var renamed = repair.NormalizeAsync(db, CancellationToken.None).GetAwaiter().GetResult();
            var bindingsDropped = repair.DropScriptBindingsAsync(db, CancellationToken.None).GetAwaiter().GetResult();
            var waitsSplit = repair.SplitWaitItemsAsync(db, CancellationToken.None).GetAwaiter().GetResult();
            var flipsSplit = repair.SplitLegacyMeridianFlipItemsAsync(db, CancellationToken.None).GetAwaiter().GetResult();
            var thresholdsConverted = repair.ConvertMeridianThresholdsToMinutesAsync(db, CancellationToken.None).GetAwaiter().GetResult();
            LogStartupPhase("Repair sequence definitions", sw,
                $"{renamed} renamed, {bindingsDropped} script binding(s) dropped, {waitsSplit} wait(s) split, {flipsSplit} meridian flip item(s) split, {thresholdsConverted} meridian threshold record(s) converted");

            sw = Stopwatch.StartNew();
            // Seeding runs after the repairs, against the same context; a result of 0 is logged as
            // no-op.
            var seeded = app.Services.GetRequiredService<SystemSequenceSeeder>().SeedAsync(db, CancellationToken.None).GetAwaiter().GetResult();
            LogStartupPhase("Seed shipped sequences", sw, seeded == 0 ? "no-op" : $"{seeded} installed or updated");

            // Stacks still marked as running were interrupted by a restart.
            sw = Stopwatch.StartNew();
            // Example: a stack left in Running when the process stopped becomes Failed, with
            // ProcessingCompletedAt set to this start's UTC time. All such stacks get the same
            // timestamp and are written in one SaveChanges.
            var orphanedStacks = db.Stacks
                .Where(s => s.ProcessingStatus == "Running" || s.ProcessingStatus == "Downloading")
                .ToList();
            if (orphanedStacks.Count > 0)
            {
                var now = DateTimeOffset.UtcNow;
                foreach (var stack in orphanedStacks)
                {
                    stack.ProcessingStatus = "Failed";
                    stack.ProcessingCompletedAt = now;
                    stack.ProcessingError = "Processing was interrupted by an IxvoRia restart. Re-run the stack to try again.";
                }
                db.SaveChanges();
            }
            LogStartupPhase("Orphaned-stacks reset", sw, $"reset={orphanedStacks.Count}");

            // Find(1) loads and tracks the settings row with key 1. When that row does not exist,
            // both version bumps and the settings override below are skipped.
            var userSettings = db.UserSettings.Find(1);
            var pathResolver = scope.ServiceProvider.GetRequiredService<IStoragePathResolver>();

            // Convert stored absolute paths to paths relative to the storage root.
            sw = Stopwatch.StartNew();
            var pathsMigrated = 0;
            // Path.IsPathRooted is evaluated in memory after ToList; only the non-null filter goes
            // to SQL. Example: a LocalPath of /photos/night1/a.fits is rooted and goes through
            // ToRelative, while photos/night1/a.fits is not rooted and is left alone, so a second
            // start changes nothing.
            var absoluteLocalPaths = db.Photos.Where(p => p.LocalPath != null).ToList()
                .Where(p => Path.IsPathRooted(p.LocalPath)).ToList();
            foreach (var photo in absoluteLocalPaths)
            {
                photo.LocalPath = pathResolver.ToRelative(photo.LocalPath);
                pathsMigrated++;
            }
            var absoluteThumbnailPaths = db.Photos.Where(p => p.ThumbnailPath != null).ToList()
                .Where(p => Path.IsPathRooted(p.ThumbnailPath)).ToList();
            foreach (var photo in absoluteThumbnailPaths)
            {
                photo.ThumbnailPath = pathResolver.ToRelative(photo.ThumbnailPath);
                pathsMigrated++;
            }
            // Stack result paths get the same treatment. The counter adds up all three kinds, so
            // one SaveChanges covers every change.
            var absoluteResultPaths = db.Stacks.Where(s => s.ResultPath != null).ToList()
                .Where(s => Path.IsPathRooted(s.ResultPath)).ToList();
            foreach (var stack in absoluteResultPaths)
            {
                stack.ResultPath = pathResolver.ToRelative(stack.ResultPath);
                pathsMigrated++;
            }
            if (pathsMigrated > 0)
                db.SaveChanges();
            LogStartupPhase("Path migration (abs→rel)", sw, $"migrated={pathsMigrated}");

            // Backfill raw filters on photos and channel keys on buckets.
            sw = Stopwatch.StartNew();
            // The whole backfill, including linking buckets to channels, runs only when at least
            // one photo in a bucket still lacks a RawFilter. When no such photo exists, buckets
            // without a ChannelId are not examined here.
            var channelBackfillNeeded = db.Photos.Any(p => p.PhotoBucketId != null && p.RawFilter == null);
            var bucketsLinked = 0;
            var sessionsHealed = 0;
            if (channelBackfillNeeded)
            {
                var channelCatalog = scope.ServiceProvider.GetRequiredService<IChannelCatalog>();
                var photosWithoutFilter = db.Photos
                    .Where(p => p.PhotoBucketId != null && p.RawFilter == null)
                    .Include(p => p.PhotoBucket)
                    .ToList();
                // Each photo takes its bucket's Filter as RawFilter, and this is saved before
                // bucket linking starts.
                foreach (var photo in photosWithoutFilter)
                    photo.RawFilter = photo.PhotoBucket.Filter;
                db.SaveChanges();

                var unlinkedBuckets = db.PhotoBuckets
                    .Where(b => b.ChannelId == null)
                    .Include(b => b.Session)
                    .ToList();
                foreach (var bucket in unlinkedBuckets)
                {
                    // OSC buckets all map to the catalog's single OscChannelId. Other buckets are
                    // resolved from the session's telescope, the bucket's filter and its photo
                    // type, or a channel is created for them. A null result leaves the bucket
                    // unlinked and uncounted.
                    Guid? channelId = bucket.IsOsc
                        ? channelCatalog.OscChannelId
                        : channelCatalog.ResolveOrCreateChannelIdAsync(bucket.Session.TelescopeId, bucket.Filter, bucket.PhotoType, CancellationToken.None).GetAwaiter().GetResult();
                    if (channelId.HasValue)
                    {
                        bucket.ChannelId = channelId;
                        bucketsLinked++;
                    }
                }
                if (bucketsLinked > 0)
                    db.SaveChanges();

                // BucketDeduplicator runs once for each distinct session among the examined
                // buckets, whether or not they were linked; sessionsHealed counts the calls that
                // returned true.
                foreach (var sessionId in unlinkedBuckets.Select(b => b.SessionId).Distinct())
                {
                    if (BucketDeduplicator.DedupAsync(db, sessionId, CancellationToken.None).GetAwaiter().GetResult())
                        sessionsHealed++;
                }
            }
            LogStartupPhase("Channel-keying backfill", sw, $"needed={channelBackfillNeeded} bucketsLinked={bucketsLinked} sessionsHealed={sessionsHealed}");

            // Thumbnails left generating or failed are retried.
            sw = Stopwatch.StartNew();
            // ExecuteUpdate sends one UPDATE straight to the database, bypassing the change
            // tracker, and returns the number of rows changed. Photos stuck in Generating and
            // photos in Failed both go back to None.
            var orphanedThumbnails = db.Photos
                .Where(p => p.ThumbnailStatus == ThumbnailStatus.Generating)
                .ExecuteUpdate(s => s.SetProperty(p => p.ThumbnailStatus, ThumbnailStatus.None));
            var failedThumbnails = db.Photos
                .Where(p => p.ThumbnailStatus == ThumbnailStatus.Failed)
                .ExecuteUpdate(s => s.SetProperty(p => p.ThumbnailStatus, ThumbnailStatus.None));
            LogStartupPhase("Thumbnail-status recovery", sw, $"orphaned={orphanedThumbnails} failed={failedThumbnails}");

            // The stored ThumbnailVersion is compared with this constant. Raising the constant
            // causes one full reset on the next start, after which the stored value matches and
            // the step is a no-op. Example: stored 6 and constant 7 sets every photo with a
            // non-None status to None, then saves 7.
            const int thumbnailVersion = 7;
            sw = Stopwatch.StartNew();
            long thumbnailsReset = 0;
            var bumpThumbnails = userSettings != null && userSettings.ThumbnailVersion < thumbnailVersion;
            if (bumpThumbnails)
            {
                thumbnailsReset = db.Photos
                    .Where(p => p.ThumbnailStatus != ThumbnailStatus.None)
                    .ExecuteUpdate(s => s.SetProperty(p => p.ThumbnailStatus, ThumbnailStatus.None));
                userSettings!.ThumbnailVersion = thumbnailVersion;
                db.SaveChanges();
            }
            LogStartupPhase("Thumbnail version bump", sw, bumpThumbnails ? $"v={thumbnailVersion} reset={thumbnailsReset}" : "no-op");

            // Metadata uses the same scheme. When the stored MetadataVersion is below the
            // constant, every PhotoMetadata row is deleted and each photo's MetadataStatus is set
            // back to None before the new version is saved; the delete and update timings are
            // logged separately.
            const int metadataVersion = 23;
            sw = Stopwatch.StartNew();
            var bumpMetadata = userSettings != null && userSettings.MetadataVersion < metadataVersion;
            if (bumpMetadata)
            {
                var deleteSw = Stopwatch.StartNew();
                long metadataDeleted = db.PhotoMetadata.ExecuteDelete();
                deleteSw.Stop();
                var updateSw = Stopwatch.StartNew();
                long metadataReset = db.Photos
                    .Where(p => p.MetadataStatus != MetadataStatus.None)
                    .ExecuteUpdate(s => s.SetProperty(p => p.MetadataStatus, MetadataStatus.None));
                updateSw.Stop();
                userSettings!.MetadataVersion = metadataVersion;
                db.SaveChanges();
                LogStartupPhase("Metadata version bump", sw,
                    $"v={metadataVersion} " +
                    $"DELETE PhotoMetadata={metadataDeleted} ({deleteSw.ElapsedMilliseconds}ms) " +
                    $"UPDATE Photos.MetadataStatus={metadataReset} ({updateSw.ElapsedMilliseconds}ms)");
            }
            else
            {
                LogStartupPhase("Metadata version bump", sw, "no-op");
            }

            // Merge buckets that share session, type, channel, exposure, temperature and gain
            // into the one with the lowest id.
            sw = Stopwatch.StartNew();
            var loadSw = Stopwatch.StartNew();
            // Every bucket is loaded and tracked together with its photos, because merging moves
            // photos and bucket references in memory before a single SaveChanges.
            var buckets = db.PhotoBuckets.Include(b => b.Photos).ToList();
            loadSw.Stop();
            var photoCount = buckets.Sum(b => b.Photos.Count);
            // Tuple equality treats two null ChannelIds as equal, so unlinked buckets are also
            // keyed by filter. Exposure, temperature and gain are compared exactly.
            var duplicateGroups = buckets
                .GroupBy(b => (b.SessionId, b.PhotoType, b.ChannelId, b.ChannelId.HasValue ? null : b.Filter, b.ExposureSeconds, b.Temperature, b.Gain))
                .Where(g => g.Count() > 1);
            // Example: two buckets in one session with the same ChannelId, one with Filter "Ha"
            // and one with "H-alpha", share a key because the filter is replaced by null once a
            // channel is set. Two unlinked buckets with those filters stay in separate groups.
            var bucketsMerged = 0;
            foreach (var group in duplicateGroups)
            {
                // The keeper is the first bucket by Id; every other bucket in the group is merged
                // into it and removed.
                var ordered = group.OrderBy(b => b.Id).ToList();
                var keeper = ordered[0];
                foreach (var dupe in ordered.Skip(1))
                {
                    foreach (var photo in dupe.Photos.ToList())
                        photo.PhotoBucketId = keeper.Id;

                    // The keeper's time span widens to cover both buckets: earliest StartedAt and
                    // latest EndedAt, and an unset value on the keeper takes the duplicate's.
                    if (dupe.StartedAt.HasValue && (!keeper.StartedAt.HasValue || dupe.StartedAt < keeper.StartedAt))
                        keeper.StartedAt = dupe.StartedAt;
                    if (dupe.EndedAt.HasValue && (!keeper.EndedAt.HasValue || dupe.EndedAt > keeper.EndedAt))
                        keeper.EndedAt = dupe.EndedAt;
                    // Default dark and flat links are copied from the duplicate only when the
                    // keeper has none.
                    keeper.DefaultDarkBucketId ??= dupe.DefaultDarkBucketId;
                    keeper.DefaultFlatBucketId ??= dupe.DefaultFlatBucketId;

                    // Stack light entries are loaded and changed through the tracker, so their
                    // updates are written by the SaveChanges after the loop.
                    foreach (var entry in db.StackLightEntries.Where(e => e.LightBucketId == dupe.Id).ToList())
                        entry.LightBucketId = keeper.Id;
                    foreach (var entry in db.StackLightEntries.Where(e => e.FlatBucketId == dupe.Id).ToList())
                        entry.FlatBucketId = keeper.Id;
                    foreach (var entry in db.StackLightEntries.Where(e => e.DarkBucketId == dupe.Id).ToList())
                        entry.DarkBucketId = keeper.Id;

                    // These ExecuteUpdate calls run immediately in the database, ahead of the
                    // SaveChanges that deletes the duplicate.
                    db.PhotoBuckets
                        .Where(b => b.DefaultDarkBucketId == dupe.Id)
                        .ExecuteUpdate(s => s.SetProperty(b => b.DefaultDarkBucketId, (Guid?)keeper.Id));
                    db.PhotoBuckets
                        .Where(b => b.DefaultFlatBucketId == dupe.Id)
                        .ExecuteUpdate(s => s.SetProperty(b => b.DefaultFlatBucketId, (Guid?)keeper.Id));
                    // The tracked copies keep the old values, so they are moved to the keeper too.
                    foreach (var tracked in buckets)
                    {
                        if (tracked.DefaultDarkBucketId == dupe.Id)
                            tracked.DefaultDarkBucketId = keeper.Id;
                        if (tracked.DefaultFlatBucketId == dupe.Id)
                            tracked.DefaultFlatBucketId = keeper.Id;
                    }
                    // Sessions that name the duplicate as their default bias bucket are redirected
                    // in the same way.
                    db.Sessions
                        .Where(s => s.DefaultBiasBucketId == dupe.Id)
                        .ExecuteUpdate(s => s.SetProperty(s2 => s2.DefaultBiasBucketId, (Guid?)keeper.Id));

                    // Remove only marks the bucket. The DELETE goes out with the other tracked
                    // changes in one SaveChanges once every group is processed.
                    db.PhotoBuckets.Remove(dupe);
                    bucketsMerged++;
                }
            }
            if (bucketsMerged > 0)
                db.SaveChanges();
            LogStartupPhase("Bucket dedup", sw,
                $"buckets={buckets.Count} photos={photoCount} " +
                $"load {loadSw.ElapsedMilliseconds}ms merged={bucketsMerged}");

            // Delete buckets without photos and clear every reference to them.
            sw = Stopwatch.StartNew();
            // Runs after the merge has been saved, so this query sees the merged state.
            var emptyBucketIds = db.PhotoBuckets
                .Where(b => !b.Photos.Any())
                .Select(b => b.Id)
                .ToList();
            if (emptyBucketIds.Count > 0)
            {
                // Light entries whose light bucket is empty are deleted outright, while flat and
                // dark links are set to null instead. Every reference is cleared before the
                // buckets themselves are deleted, so no row is left pointing at a removed bucket.
                db.StackLightEntries
                    .Where(e => emptyBucketIds.Contains(e.LightBucketId))
                    .ExecuteDelete();
                db.StackLightEntries
                    .Where(e => e.FlatBucketId.HasValue && emptyBucketIds.Contains(e.FlatBucketId.Value))
                    .ExecuteUpdate(s => s.SetProperty(e => e.FlatBucketId, (Guid?)null));
                db.StackLightEntries
                    .Where(e => e.DarkBucketId.HasValue && emptyBucketIds.Contains(e.DarkBucketId.Value))
                    .ExecuteUpdate(s => s.SetProperty(e => e.DarkBucketId, (Guid?)null));
                db.PhotoBuckets
                    .Where(b => b.DefaultDarkBucketId.HasValue && emptyBucketIds.Contains(b.DefaultDarkBucketId.Value))
                    .ExecuteUpdate(s => s.SetProperty(b => b.DefaultDarkBucketId, (Guid?)null));
                db.PhotoBuckets
                    .Where(b => b.DefaultFlatBucketId.HasValue && emptyBucketIds.Contains(b.DefaultFlatBucketId.Value))
                    .ExecuteUpdate(s => s.SetProperty(b => b.DefaultFlatBucketId, (Guid?)null));
                db.Sessions
                    .Where(s => s.DefaultBiasBucketId.HasValue && emptyBucketIds.Contains(s.DefaultBiasBucketId.Value))
                    .ExecuteUpdate(s => s.SetProperty(s2 => s2.DefaultBiasBucketId, (Guid?)null));
                db.PhotoBuckets
                    .Where(b => emptyBucketIds.Contains(b.Id))
                    .ExecuteDelete();
            }
            LogStartupPhase("Empty-bucket cleanup", sw, $"deleted={emptyBucketIds.Count}");

            Log.Information("[startup] cleanup phase TOTAL {Ms} ms", cleanupSw.ElapsedMilliseconds);

            // Apply the settings saved in the database over the configured ones.
            if (userSettings != null)
            {
                // IOptions<T>.Value is created once and cached for the process, so writing to it
                // here changes what later IOptions<AppSettings> consumers read. A field is
                // overwritten only when the database holds a value: nullable numbers and flags
                // when HasValue is true, strings when they are non-null, and DownloadBasePath only
                // when it is non-empty.
                var settings = scope.ServiceProvider.GetRequiredService<IOptions<AppSettings>>().Value;
                if (!string.IsNullOrEmpty(userSettings.DownloadBasePath))
                    settings.DownloadBasePath = userSettings.DownloadBasePath;
                if (userSettings.DiscoveryIntervalSeconds.HasValue)
                    settings.DiscoveryIntervalSeconds = userSettings.DiscoveryIntervalSeconds.Value;
                if (userSettings.ScanIntervalSeconds.HasValue)
                    settings.ScanIntervalSeconds = userSettings.ScanIntervalSeconds.Value;
                if (userSettings.SessionAutoGroupingHours.HasValue)
                    settings.SessionAutoGroupingHours = userSettings.SessionAutoGroupingHours.Value;
                if (userSettings.CalibrationAutoGroupingHours.HasValue)
                    settings.CalibrationAutoGroupingHours = userSettings.CalibrationAutoGroupingHours.Value;
                if (userSettings.AutoDownloadWithinHours.HasValue)
                    settings.AutoDownloadWithinHours = userSettings.AutoDownloadWithinHours.Value;
                if (userSettings.TemperatureToleranceCelsius.HasValue)
                    settings.TemperatureToleranceCelsius = userSettings.TemperatureToleranceCelsius.Value;
                if (userSettings.FocalLengthTolerancePercent.HasValue)
                    settings.FocalLengthTolerancePercent = userSettings.FocalLengthTolerancePercent.Value;
                if (userSettings.AutoSyncEnabled.HasValue)
                    settings.AutoSyncEnabled = userSettings.AutoSyncEnabled.Value;
                if (userSettings.SyncCutoffUtc.HasValue)
                    settings.SyncCutoffUtc = userSettings.SyncCutoffUtc;
                // AutoDiscoveryEnabled is not an AppSettings field; it goes straight to AutoScan
                // on the discovery service singleton.
                if (userSettings.AutoDiscoveryEnabled.HasValue)
                    scope.ServiceProvider.GetRequiredService<INetworkDiscoveryService>().AutoScan = userSettings.AutoDiscoveryEnabled.Value;
                if (userSettings.SmbShareName != null)
                    settings.SmbSettings.ShareName = userSettings.SmbShareName;
                if (userSettings.SmbUsername != null)
                    settings.SmbSettings.Username = userSettings.SmbUsername;
                if (userSettings.SmbPassword != null)
                    settings.SmbSettings.Password = userSettings.SmbPassword;
                if (userSettings.Author != null)
                    settings.Author = userSettings.Author;
            }
        }

        // OpenAPI is a development-only aid.
        if (app.Environment.IsDevelopment())
        {
            // Serves the generated document at /openapi/v1.json for the default document name, and
            // /swagger only redirects there.
            app.MapOpenApi("/openapi/{documentName}.json");
            app.MapGet("/swagger", () => Results.Redirect("/openapi/v1.json"));
        }

        // Honor X-Forwarded-For / X-Forwarded-Proto from a front proxy. KnownNetworks and
        // KnownProxies are cleared so these two headers are accepted from any direct connection.
        var forwardedOptions = new ForwardedHeadersOptions
        {
            ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto,
        };
        forwardedOptions.KnownNetworks.Clear();
        forwardedOptions.KnownProxies.Clear();
        // Applied first, so every later middleware sees the forwarded client address and scheme.
        app.UseForwardedHeaders(forwardedOptions);

        // UseDefaultFiles only rewrites a directory request such as / to its default file, so it
        // has to come before UseStaticFiles, which serves that file. A request that matches a
        // static file is answered there and never reaches the middleware after it.
        app.UseDefaultFiles();
        app.UseStaticFiles();
        app.UseCors();
        // AuthMiddleware and then CollaborationFeatureGate run before routing, for every request
        // not already answered as a static file.
        app.UseMiddleware<AuthMiddleware>();
        app.UseMiddleware<CollaborationFeatureGate>();
        app.UseRouting();
        app.MapControllers();
        // TusUploadService is resolved from each request's services and builds the tus
        // configuration for that request; the collaboration endpoint uses a separate configuration
        // method on the same singleton.
        app.MapTus("/api/uploads/tus", httpContext => httpContext.RequestServices
            .GetRequiredService<TusUploadService>()
            .CreateConfigurationAsync(httpContext));
        app.MapTus("/api/collab/tus", httpContext => httpContext.RequestServices
            .GetRequiredService<TusUploadService>()
            .CreateCollaborationConfigurationAsync(httpContext));
        app.MapHub<IxvoRiaHub>("/hubs/ixvoria");

        // SPA fallback (must be last).
        app.MapFallbackToFile("index.html");

        // The returned application has not started yet; hosted services begin when the caller runs
        // it.
        return app;
    }

    /// <summary>
    /// Logs the wall time of one startup phase.
    /// </summary>
    internal static void LogStartupPhase(string name, Stopwatch sw, string detail = "")
    {
        sw.Stop();
        // The stopwatch is stopped before it is read, and each later phase starts a new Stopwatch.
        // Example: ("Orphaned-stacks reset", sw, "reset=0") after 3 ms logs "[startup]
        // Orphaned-stacks reset took 3 ms — reset=0", and an empty detail drops the dash and
        // everything after it.
        Log.Information("[startup] {Name} took {Ms} ms{Detail}", name, sw.ElapsedMilliseconds, detail.Length > 0 ? " — " + detail : "");
    }
}
