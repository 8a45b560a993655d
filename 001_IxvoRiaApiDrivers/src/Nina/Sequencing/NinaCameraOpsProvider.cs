using System.Net.Http;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Services;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Nina.Sequencing;

/// <summary>
/// Capability routing entry for NINA: builds <see cref="NinaCameraOps"/> per run from the
/// rig's NINA connection, and reports the camera operations it supports — capture, the
/// temperature operations, warming and aborting an exposure.
/// </summary>
/// <remarks>
/// Selected whenever the rig's Type is NINA, regardless of Model. Only the capture
/// operation is checked against the rig's Advanced API plugin version; the others are
/// always reported as available.
/// </remarks>
public sealed class NinaCameraOpsProvider : ICameraOpsProvider, ISequencerOpsProvider<ICameraOps>
{
    public NinaCameraOpsProvider(ILoggerFactory loggers)
    {
        _loggers = loggers;
        // These are compared ordinally and case-sensitively, so an operation id must match
        // exactly.
        SupportedOperations = new HashSet<string>(new[]
        {
            "Camera.CaptureAndSave",
            "Camera.SetTemperature",
            "Camera.ReadTemperature",
            "Camera.CoolTo",
            "Camera.Warm",
            "Camera.AbortExposure",
        }, StringComparer.Ordinal);
    }

    private readonly ILoggerFactory _loggers;

    /// <summary>
    /// Short on purpose: the version check only has to tell a plugin that answers from one
    /// that does not.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(5);

    public TelescopeType Type => TelescopeType.Nina;

    public IReadOnlySet<string> SupportedOperations { get; }

    /// <summary>
    /// Builds fresh, unshared ops for each call; every instance holds its own HTTP client
    /// to the rig.
    /// </summary>
    public ICameraOps Create(SequencerRunContext context) => new NinaCameraOps(context,
        _loggers.CreateLogger<NinaCameraOps>());

    /// <summary>
    /// A NINA rig whose plugin is too old for the capture path is refused capture.
    /// </summary>
    /// <remarks>
    /// Only capture steps are checked; the other operations are reported as available.
    /// Reads the Advanced API's own version first, and fails open when the rig cannot say
    /// within the five-second probe: the verdict is then undecided, and the run itself
    /// refuses at its first exposure if the plugin turns out to be too old.
    /// </remarks>
    public async ValueTask<RigOperationVerdict> ProbeAsync(
        string operationId, SequencerRunContext rig, CancellationToken ct)
    {
        // Any operation other than capture is approved without contacting the rig.
        if (!string.Equals(operationId, "Camera.CaptureAndSave", StringComparison.Ordinal))
            return RigOperationVerdict.Yes;

        var log = _loggers.CreateLogger<NinaCameraOpsProvider>();
        // A client made only for this probe and disposed when it returns, separate from the client
        // the run's ops use.
        using var http = new HttpClient { Timeout = ProbeTimeout };
        var api = new NinaApiClient(http, rig.Host, rig.ApiPort, log, "v2");
        string version;
        try
        {
            version = await api.GetVersionAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancellation from the caller is rethrown; only the probe's own timeout below
            // counts as "could not reach".
            throw;
        }
        catch (Exception ex) when (ex is NinaApiException or HttpRequestException
                                       or OperationCanceledException)
        {
            // Undecided rather than No: the capture itself checks the version again before its
            // first frame.
            return RigOperationVerdict.Undecided(
                $"IxvoRia could not reach NINA on {rig.Host}:{rig.ApiPort} to check which " +
                $"Advanced API plugin is installed, so the capture steps were allowed through " +
                $"unchecked. If the plugin turns out to be older than " +
                $"{NinaCaptureVersionGate.Minimum}, the run will refuse at its first exposure.");
        }

        var gate = NinaCaptureVersionGate.Inspect(version);
        return gate.Verdict switch
        {
            NinaCaptureVerdict.TooOld => RigOperationVerdict.No(gate.Message),
            NinaCaptureVerdict.Unreadable => RigOperationVerdict.Undecided(gate.Message),
            _ => RigOperationVerdict.Yes,
        };
    }
}
