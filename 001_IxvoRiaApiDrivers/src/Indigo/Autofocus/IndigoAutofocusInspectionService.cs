using System.Globalization;

using IxvoRia.Api.Drivers.Indigo.Sequencing;
using IxvoRia.Api.Drivers.Workshop;

using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Indigo.Autofocus;

/// <summary>
/// <see cref="IAutofocusInspectionService"/> for INDIGO: reads back the
/// imager agent's report of its most recent autofocus run. It measures
/// nothing and decides nothing — autofocus is performed by
/// <c>indigo_agent_imager</c>, and IxvoRia only reports what it found.
///
/// The optimum position and offset come off the agent's reported values;
/// no sampled curve is read back.
/// </summary>
public sealed class IndigoAutofocusInspectionService : IAutofocusInspectionService
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    private const string StatsProperty = "AGENT_IMAGER_STATS";
    private const string DeviationItem = "BEST_FOCUS_DEVIATION";

    private readonly ILogger<IndigoAutofocusInspectionService> _log;
    private readonly Func<Guid, IndigoDeviceSelection>? _selection;

    /// <param name="selection">The controller's saved device selection. Optional
    /// for the same reason as on <see cref="IndigoMountControlService"/>.</param>
    public IndigoAutofocusInspectionService(
        ILogger<IndigoAutofocusInspectionService> log, Func<Guid, IndigoDeviceSelection>? selection = null)
    {
        _log = log;
        _selection = selection;
    }

    public TelescopeType Type => TelescopeType.Indigo;

    public async Task<AutofocusRun?> GetLastRunAsync(
        WorkshopRunContext ctx, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        // The caller's token still cancels; the linked source adds the 15-second cap so a silent
        // server cannot hold the request open.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Timeout);

        // Disposed at the end of the call, so every lookup below must finish before returning.
        await using var session = new IndigoRigSession(ctx, _log)
        {
            SelectionProvider = _selection is null ? null : () => _selection(ctx.ControllerId),
        };
        var client = await session.ClientAsync(cts.Token);
        var agent = await session.FindAsync(IndigoRole.ImagerAgent, cts.Token);
        // Without the imager agent there is no run to report, so this throws rather than returning
        // null, which means "no run yet".
        if (agent is null)
        {
            throw new InvalidOperationException(
                "This INDIGO server is not running indigo_agent_imager, which is what performs and " +
                "reports autofocus. Start the imager agent and bind it to the camera and focuser.");
        }

        var stats = client.Get(agent, StatsProperty);
        // A missing, indeterminate or non-positive deviation is read as "no run has finished", not
        // as a perfect focus.
        if (Number(stats, DeviationItem) is not { } deviation || deviation <= 0)
        {
            _log.LogDebug("INDIGO [{Telescope}]: '{Agent}' reports no autofocus run",
                ctx.TelescopeName, agent);
            return null;
        }
        // The agent's own focuser position wins; the focuser device is asked only when the agent
        // has none.
        var optimum = Number(client.Get(agent, "FOCUSER_POSITION"), "POSITION")
            ?? await FocuserPositionAsync(session, client, cts.Token);
        if (optimum is null)
        {
            _log.LogWarning(
                "INDIGO [{Telescope}]: '{Agent}' reports a focus run but no focuser position, so there is nothing to show.",
                ctx.TelescopeName, agent);
            return null;
        }

        // Ordinal keys, since these labels are shown verbatim and never looked up by culture.
        var diagnostics = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Best focus deviation"] = $"{deviation.ToString("0.##", CultureInfo.InvariantCulture)} %",
        };
        if (Number(stats, "FOCUS_OFFSET") is { } offset)
        {
            // Offset is formatted to whole steps, e.g. 12.6 becomes "13 steps".
            diagnostics["Focus offset"] = $"{offset.ToString("0", CultureInfo.InvariantCulture)} steps";
        }

        return new AutofocusRun(
            // INDIGO's imager agent records no timestamp alongside the run.
            Timestamp: null,
            // Nothing in AGENT_IMAGER_STATS names a filter. AGENT_WHEEL_FILTER
            // is what the wheel says now.
            Filter: FilterName(client, agent),
            Temperature: Number(client.Get(agent, "FOCUSER_TEMPERATURE"), "TEMPERATURE"),
            Method: EstimatorName(client, agent),
            Duration: null,
            CalculatedPosition: (int)Math.Round(optimum.Value),
            CalculatedValue: Number(stats, "HFD") ?? Number(stats, "FWHM") ?? 0,
            Points: Array.Empty<AutofocusPoint>(),
            Fittings: diagnostics,
            null);
    }

    /// <summary>
    /// Where the focuser device says it is now — the fallback when the agent
    /// reports no focuser position of its own.
    /// </summary>
    private static async Task<double?> FocuserPositionAsync(
        IndigoRigSession session, IndigoClient client, CancellationToken ct)
    {
        var focuser = await session.FindAsync(IndigoRole.Focuser, ct);
        // A missing focuser device and a focuser with no determinate position both yield null,
        // which makes the caller return no run.
        return focuser is null ? null : Number(client.Get(focuser, "FOCUSER_POSITION"), "POSITION");
    }

    /// <summary>
    /// Which of the imager's focus estimators is selected — HFD or FWHM —
    /// read from its <c>AGENT_IMAGER_FOCUS_ESTIMATOR</c> switch.
    /// Only known once that property has been seen.
    /// </summary>
    private static string? EstimatorName(IndigoClient client, string agent) =>
        client.Get(agent, "AGENT_IMAGER_FOCUS_ESTIMATOR")?
            .Items.FirstOrDefault(i => i.Value.AsSwitch()).Key;

    /// <summary>
    /// The filter the imager says is in the light path now.
    /// AGENT_WHEEL_FILTER is not the run's own record of the filter it used
    /// (imager stats carry no filter item), but it is the closest thing to
    /// the filter a finished run ran in.
    /// </summary>
    private static string? FilterName(IndigoClient client, string agent) =>
        client.Get(agent, "AGENT_WHEEL_FILTER")?
            .Items.FirstOrDefault(i => i.Value.AsSwitch()).Key;

    /// <summary>
    /// The determinate value of <paramref name="item"/>, or <c>null</c> when
    /// the vector or the item is missing or INDIGO reported it as
    /// indeterminate.
    /// </summary>
    private static double? Number(IndigoPropertyVector? vector, string item) =>
        vector?[item]?.AsNumber() is { } value && !double.IsNaN(value) ? value : null;
}
