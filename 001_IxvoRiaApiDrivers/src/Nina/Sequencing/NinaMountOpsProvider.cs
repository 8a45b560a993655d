using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Drivers.Workshop;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Nina.Sequencing;

/// <summary>
/// Creates <see cref="NinaMountOps"/> from a run context and declares every mount operation
/// the NINA integration supports.
/// </summary>
public sealed class NinaMountOpsProvider(
    ILoggerFactory loggers,
    IPreviewPlateSolver previewSolver) : IMountOpsProvider
{
    private static readonly HashSet<string> Operations = new(StringComparer.Ordinal)
    {
        "Mount.Slew", "Mount.Park", "Mount.Unpark",
        "Mount.GoHome", "Mount.SetTracking", "Mount.Stop",
        "Mount.Center", "Mount.ReadState", "Mount.MeasurePolarAlignment",
    };

    public TelescopeType Type => TelescopeType.Nina;

    /// <summary>
    /// A copy, so callers casting back cannot change the shared static set.
    /// </summary>
    public IReadOnlySet<string> SupportedOperations { get; } = new HashSet<string>(Operations, StringComparer.Ordinal);

    /// <summary>
    /// Bounds each question NINA is asked about its plugins, so a NINA too busy to answer never
    /// silently turns into "no plugin is installed". Internal so tests can make the dead answer
    /// immediate instead of minutes long.
    /// </summary>
    internal TimeSpan ProbeTimeout { get; init; } = TimeSpan.FromSeconds(5);

    public IMountOps Create(SequencerRunContext context) =>
        new NinaMountOps(context, loggers.CreateLogger<NinaMountOps>(), previewSolver);

    /// <summary>
    /// Polar alignment depends on a NINA plugin, so the plugin is asked for before the step is
    /// offered to a rig. Every other operation is <see cref="RigOperationVerdict.Yes"/>.
    /// </summary>
    public async ValueTask<RigOperationVerdict> ProbeAsync(string operationId, SequencerRunContext rig, CancellationToken ct)
    {
        if (!string.Equals(operationId, "Mount.MeasurePolarAlignment", StringComparison.Ordinal))
            return RigOperationVerdict.Yes;

        // A fresh client per probe, disposed when the probe returns, with its time limit set by
        // the deadline below.
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(ProbeTimeout);
        var api = new NinaApiClient(http, rig.Host, rig.ApiPort, loggers.CreateLogger<NinaMountOpsProvider>(), "v2");

        IReadOnlyList<string> plugins;
        try
        {
            plugins = await api.GetPluginsAsync(deadline.Token).ConfigureAwait(false);
        }
        // Our own ambient cancellation is always propagated, never converted into a verdict.
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (NinaApiException ex)
        {
            // NINA answered, but refused the question, so whether the plugin is installed is unknown.
            return RigOperationVerdict.Undecided(
                $"NINA on {rig.Host}:{rig.ApiPort} answered a question about its plugins with an " +
                $"error ({ex.Message}), so whether {NinaPolarAlignmentRefusal.PluginName} is " +
                "installed there is unknown. The step finds out when it runs, and stops with the reason if it cannot.");
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            // The probe deadline or an unreachable host: we never heard an answer.
            return RigOperationVerdict.Undecided(
                $"IxvoRia could not reach NINA on {rig.Host}:{rig.ApiPort}, so whether " +
                $"{NinaPolarAlignmentRefusal.PluginName} is installed there is unknown. The step " +
                "finds out when it runs, and stops with the reason if it cannot.");
        }

        // Only a successful listing that lacks the plugin yields No; every failure to ask stays
        // Undecided.
        return NinaPolarAlignmentRefusal.IsInstalled(plugins)
            ? RigOperationVerdict.Yes
            : RigOperationVerdict.No(
                NinaPolarAlignmentRefusal.NotInstalled(rig.Host, rig.ApiPort));
    }
}

/// <summary>
/// The plugin check shared by <see cref="NinaMountOps.MeasurePolarAlignmentAsync"/>'s preflight
/// and <see cref="NinaMountOpsProvider.ProbeAsync"/>, so both refuse with the identical
/// message text.
/// </summary>
internal static class NinaPolarAlignmentRefusal
{
    // The plugin that measures the polar alignment.
    internal const string PluginName = "Three Point Polar Alignment";

    // The plugin version named in the installation advice.
    internal const string MinimumPluginVersion = "2.2.4.1";

    internal static string NotInstalled(string host, int port) =>
        $"NINA on {host}:{port} has no {PluginName} plugin installed, and that plugin is what " +
        "measures the polar alignment. Install it from NINA's plugin manager " +
        $"(version {MinimumPluginVersion} or newer), restart NINA, and re-check the equipment.";

    // Compared with everything but letters and digits removed and in lower case.
    internal static bool IsInstalled(IEnumerable<string> plugins) =>
        plugins.Any(name => Squash(name).Contains("polaralignment", StringComparison.Ordinal));

    private static string Squash(string name) =>
        new string(((name ?? "").Where(char.IsLetterOrDigit)).ToArray()).ToLowerInvariant();
}
