using IxvoRia.Api.Drivers.Indigo.Sequencing;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Drivers.Workshop;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Indigo;

/// <summary>
/// Focuser position, moves and autofocus for an INDIGO telescope, served through the
/// telescope's <see cref="IndigoRigSession"/>; <see cref="DisposeAsync"/> releases it.
///
/// <b>The two operations are served by different agents.</b> A plain "move to position" goes to
/// the focuser (or the imager agent when it relays <c>FOCUSER_POSITION</c>), while autofocus goes
/// to indigo_agent_imager's <c>AGENT_START_PROCESS</c>; its <c>AGENT_IMAGER_FOCUS_FAILURE</c>
/// setting is restored before a run.
///
/// The imager agent is not required to be present. When it is absent, autofocus is refused at
/// execution with a message naming the missing agent.
/// </summary>
public sealed class IndigoFocuserOps : IFocuserOps, IAsyncDisposable
{
    private readonly IndigoRigSession _session;
    private readonly Microsoft.Extensions.Logging.ILogger _log;

    /// <summary>
    /// Absolute position is required for every move, because focus sweeps must be able to come back
    /// to an exact step.
    /// </summary>
    private const string PositionProperty = "FOCUSER_POSITION";

    public IndigoFocuserOps(IndigoRigSession session, Microsoft.Extensions.Logging.ILogger log)
    {
        _session = session;
        _log = log;
    }

    /// <summary>
    /// How long a move is allowed to take. INDIGO keeps a property busy for the whole move, so a
    /// driver that stalls mid-travel would otherwise hang the run.
    /// </summary>
    private static readonly TimeSpan MoveTimeout = TimeSpan.FromMinutes(3);

    /// <summary>Autofocus is a sequence of moves plus an exposure at each step, so it is given its own much longer budget.</summary>
    private static readonly TimeSpan AutofocusTimeout = TimeSpan.FromMinutes(20);

    /// <summary>
    /// How long to wait for an agent *setting* change to be accepted.
    /// </summary>
    private static readonly TimeSpan SettingTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long to wait for a focuser to stop reporting busy after autofocus ends.
    /// </summary>
    private static readonly TimeSpan SettleTimeout = TimeSpan.FromSeconds(30);

    public async Task<int> GetPositionAsync(CancellationToken ct)
    {
        var (client, focuser) = await ReadAsync(ct);
        // Null only means the property lacks a readable POSITION value. ReadAsync has already
        // confirmed that the property exists.
        return PositionOf(client, focuser)
            ?? throw new CapabilityUnavailableException($"'{focuser}' is not reporting a focuser position.");
    }

    public async Task MoveAsync(int absolutePosition, CancellationToken ct)
    {
        var (client, focuser) = await ReadAsync(ct);
        _log.LogInformation("INDIGO [{Telescope}] moving '{Focuser}' to {Position}",
            _session.Context.TelescopeName, focuser, absolutePosition);

        try
        {
            // The driver takes POSITION as a number, so the int is sent as a double. SetAsync
            // waits until the property stops being busy, up to MoveTimeout.
            await client.SetAsync(focuser, PositionProperty,
                new Dictionary<string, object>(StringComparer.Ordinal) { ["POSITION"] = (double)absolutePosition },
                MoveTimeout, ct);
        }
        catch (TimeoutException)
        {
            // The position is read after the timeout so the error reports how far the focuser
            // actually got.
            var current = PositionOf(client, focuser)?.ToString() ?? "an unknown position";
            throw new TimeoutException(
                $"'{focuser}' did not reach position {absolutePosition} within {MoveTimeout.TotalMinutes:F0} minutes — it is at {current}.");
        }

        var reached = PositionOf(client, focuser);
        // Completion alone is not trusted. A focuser that reports success while stopped short, for
        // example at a travel limit, is treated as a failure.
        if (reached != absolutePosition)
        {
            var at = reached?.ToString() ?? "no position it will report";
            throw new InvalidOperationException(
                $"'{focuser}' reported the move as finished but is at {at}, not {absolutePosition}.");
        }
    }

    public async Task<int> AutofocusAsync(CancellationToken ct)
    {
        var client = await _session.ClientAsync(ct);
        // The imager agent is optional for moves but required for autofocus, so it is looked up
        // here rather than through ReadAsync.
        var agent = await _session.FindAsync(IndigoRole.ImagerAgent, ct)
            ?? throw CapabilityUnavailableException.ForOperation(TelescopeType.Indigo, "Focuser.Autofocus",
                "Autofocus on an INDIGO rig is run by indigo_agent_imager, and this server is not running one. Start the imager agent and bind it to the camera and focuser, or replace the Autofocus item with a Move Focuser step.");

        // Restoring is attempted only when the agent publishes this setting. Older agents without
        // it go straight on to the run.
        if (client.Get(agent, "AGENT_IMAGER_FOCUS_FAILURE") != null)
        {
            await client.SetAsync(agent, "AGENT_IMAGER_FOCUS_FAILURE",
                new Dictionary<string, object>(StringComparer.Ordinal) { ["RESTORE"] = true },
                SettingTimeout, ct);
        }

        _log.LogInformation("INDIGO [{Telescope}] starting autofocus on '{Agent}'",
            _session.Context.TelescopeName, agent);

        try
        {
            await client.SetAsync(agent, "AGENT_START_PROCESS",
                new Dictionary<string, object>(StringComparer.Ordinal) { ["FOCUSING"] = true },
                AutofocusTimeout, ct);
        }
        catch (IndigoException ex)
        {
            // A device-reported failure becomes an operation failure while the INDIGO details stay
            // attached as the inner exception.
            throw new InvalidOperationException("The autofocus run failed: " + ex.Message, ex);
        }
        catch (TimeoutException)
        {
            // A run that timed out could still be moving the focuser, so it is aborted before the
            // timeout is reported.
            await AbortAsync(client, agent);
            throw new TimeoutException(
                $"The autofocus run on '{agent}' did not finish within {AutofocusTimeout.TotalMinutes:F0} minutes.");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancelled run could still be moving the focuser, so it is aborted before the
            // cancellation is passed on.
            await AbortAsync(client, agent);
            throw;
        }

        // This is resolved after the run because the device that publishes position may be the
        // agent or the focuser, following the same rule as for moves.
        var focuser = (await ReadAsync(ct)).Device;
        try
        {
            // The agent can declare the run finished while the focuser is still travelling to its
            // best position. Waiting for it to leave Busy avoids reading a position mid-move.
            await client.WaitForAsync(focuser, PositionProperty, v => v.State != IndigoState.Busy, SettleTimeout, ct);
        }
        catch (TimeoutException)
        {
            // The settle wait is best effort only. A timeout here is logged, and the current
            // reading is returned instead.
            _log.LogWarning(
                "INDIGO [{Telescope}] '{Agent}' reported autofocus finished but '{Focuser}' is still moving; reading its position anyway.",
                _session.Context.TelescopeName, agent, focuser);
        }

        var settled = PositionOf(client, focuser)
            ?? throw new InvalidOperationException(
                $"The autofocus run finished but '{focuser}' is not reporting a position, so where it settled is unknown.");

        _log.LogInformation("INDIGO [{Telescope}] autofocus settled at {Position}",
            _session.Context.TelescopeName, settled);
        return settled;
    }

    private async Task AbortAsync(IndigoClient client, string agent)
    {
        try
        {
            // This sends the change without waiting for acceptance and uses no cancellation, so
            // the abort still goes out when the caller's token has already fired.
            await client.SendChangeAsync(agent, "AGENT_ABORT_PROCESS",
                new Dictionary<string, object>(StringComparer.Ordinal) { ["ABORT"] = true },
                CancellationToken.None);
        }
        catch (Exception ex)
        {
            // A failure to abort is logged and swallowed so it cannot hide the timeout or
            // cancellation being reported.
            _log.LogDebug(ex, "INDIGO could not abort the focus run on '{Agent}'", agent);
        }
    }

    /// <summary>
    /// The client and the device that publishes an absolute focuser position: the imager agent
    /// when it relays one, otherwise the focuser itself.
    /// </summary>
    private async Task<(IndigoClient Client, string Device)> ReadAsync(CancellationToken ct)
    {
        var client = await _session.ClientAsync(ct);
        var agent = await _session.FindAsync(IndigoRole.ImagerAgent, ct);
        // The agent is preferred only when it actually relays FOCUSER_POSITION. Otherwise the
        // Focuser role must resolve, and the request fails if it does not.
        var device = agent != null && client.Get(agent, PositionProperty) != null
            ? agent
            : await _session.RequireAsync(IndigoRole.Focuser, ct);

        if (client.Get(device, PositionProperty) is null)
        {
            // FOCUSER_STEPS is relative movement only, so it cannot stand in for absolute
            // position. The hint tells the operator why the focuser was refused.
            var hint = client.Get(device, "FOCUSER_STEPS") != null
                ? " It publishes FOCUSER_STEPS, so it can only be nudged in and out by a number of steps — IxvoRia's focus sweeps need to be able to return to an exact position."
                : "";
            throw new CapabilityUnavailableException(
                $"'{device}' does not publish {PositionProperty}, so IxvoRia cannot move it to an absolute position.{hint}");
        }

        return (client, device);
    }

    /// <summary>
    /// Position of a focuser device, or <c>null</c> when that device does not publish one.
    /// A stepper without encoders never will, so this is an expected answer, not a fault.
    /// </summary>
    private static int? PositionOf(IndigoClient client, string device)
    {
        var position = client.Get(device, PositionProperty)?["POSITION"]?.AsNumber();
        // NaN is treated as no reading. Positions are rounded to the nearest step, so 1234.6
        // becomes 1235.
        return position is null || double.IsNaN(position.Value) ? null : (int)Math.Round(position.Value);
    }

    /// <summary>
    /// Disposing this object also disposes the rig session passed to the constructor.
    /// </summary>
    public async ValueTask DisposeAsync() => await _session.DisposeAsync();
}
