using IxvoRia.Api.Drivers.Sequencing;
using OperationIds = IxvoRia.Api.Drivers.Sequencing.SequencerOperations;
using IxvoRia.Api.Drivers.StellaVita.Wire;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.StellaVita.Sequencing;

/// <summary>
/// <see cref="IMountOps"/> over the StellaVita's own gRPC command set — IxvoRia runs no mount code of its own,
/// so every motion here is the controller's.
/// </summary>
/// <remarks>
/// <para><b>Centring is not offered,</b> and that is a fact about the scope rather than a gap in the wiring: a
/// StellaVita cannot plate-solve on request, so after a slew the scope is where it slewed — there is nothing on it
/// to call back and confirm against. The capability, the provider's own refusal and these remarks say only that.</para>
/// <para>
/// <b>Each call has its own why.</b> The refusal's words are the controller's reality, not a limitation of the
/// rewrite, so there is exactly one per refused capability. Everything else in the provider's list is supported,
/// and each override's remarks say how it has to be served.
/// </para>
/// <para>
/// <b>Slews arrive by polling, not by event;</b> homing and nothing else waits on a completion event.
/// </para>
/// </remarks>
public sealed class StellaVitaMountOps : IMountOps, IAsyncDisposable
{
    // Slewing is read by polling — the firmware fires no completion event for it. Two seconds is a poll the
    // controller tolerates, and a long slew is still bounded.
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Slew and home share ten minutes; a slew's time counts from the first poll's deadline, which
    /// includes the initial delay.
    /// </summary>
    private static readonly TimeSpan SlewTimeout = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan HomeTimeout = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Park and unpark only flip a flag that is then read back, so they get shorter bounds than a
    /// full slew.
    /// </summary>
    private static readonly TimeSpan ParkTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan UnparkTimeout = TimeSpan.FromMinutes(2);

    // Five seconds is more than an unloaded loopback connection needs to carry its completion event. If the
    // subscription still has not been sent, the command has no watch to report back to.
    private static readonly TimeSpan ArmTimeout = TimeSpan.FromSeconds(5);

    private readonly StellaVitaSequencerConnection _rpc;
    private readonly ILogger _log;
    private readonly string _telescope;

    /// <param name="ctx">Where the controller is and what it is called — from <see cref="SequencerRunContext.FromTelescope"/>.</param>
    /// <param name="log">Where this run's exchanges are written down.</param>
    /// <param name="port">The port to reach it on; null for <see cref="StellaVitaSequencerConnection.GrpcPort"/>.</param>
    public StellaVitaMountOps(SequencerRunContext ctx, ILogger log, int? port = null)
    {
        _log = log;
        _telescope = ctx.TelescopeName;
        _rpc = new StellaVitaSequencerConnection(ctx, log, port);
    }

    /// <inheritdoc />
    /// <remarks>
    /// Forwards the J2000 coordinates and polls until the mount reports it has finished. Coordinates in any other
    /// epoch are refused — there is no conversion, and quietly sending unconverted coordinates would slew
    /// somewhere the sequence did not name.
    /// </remarks>
    public async Task SlewAsync(ObjectCoordinates target, CenteringSettings centering, CancellationToken ct)
    {
        // Centring is checked before the epoch so a centred request is refused for the capability
        // whatever its coordinates.
        ArgumentNullException.ThrowIfNull(centering);
        if (centering.Enabled)
        {
            throw CapabilityUnavailableException.ForOperation(
                TelescopeType.StellaVita,
                OperationIds.Mount.Center,
                StellaVitaMountOpsProvider.CenterRefusal);
        }

        // The epoch compare ignores case, so "j2000" is accepted; anything else, including null or
        // empty, is refused before any command is sent.
        if (!string.Equals(target.Epoch, "J2000", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"These coordinates are in the {target.Epoch} epoch. IxvoRia slews in J2000 only and does not " +
                $"convert between frames — supply J2000 coordinates.");
        }

        // RA goes in hours and Dec in degrees, exactly as the target carries them, with no
        // rounding.
        await _rpc.ExecuteAsync(new RequestCommand
        {
            CommandType = CommandType.CmdMountGotoCoordinate,
            MountGotoCoordinate = new I_MountGotoCoordinate { Ra = target.RaHours, Dec = target.DecDegrees }
        }, "slew the mount", ct);
        // Logged after the goto is accepted, so a refused goto never appears as a slew in
        // progress.
        _log.LogInformation("ASRPC [{Telescope}] slewing to RA {Ra:F4}h Dec {Dec:F4}°",
            _telescope, target.RaHours, target.DecDegrees);

        // The firmware does not raise the slewing flag the instant the goto is accepted, so the first read waits
        // a poll interval, and a single not-slewing read is not trusted: two agreeing reads are required.
        await _rpc.PollUntilAsync(
            ct => GotoingAsync(ct),
            gotoing => !gotoing.IsGotoing,
            PollInterval,
            SlewTimeout,
            delayFirst: true,
            $"The mount did not finish slewing to RA {target.RaHours:F4}h Dec {target.DecDegrees:F4}° " +
            $"within {SlewTimeout.TotalMinutes:F0} minutes.",
            ct,
            consecutive: 2);
    }

    /// <inheritdoc />
    /// <remarks>
    /// Sets the controller's park flag and polls until it reads back on. Saving a park position instead would
    /// record whatever sky the scope happened to be over as where it parks again, so only the flag is driven.
    /// </remarks>
    public async Task ParkAsync(CancellationToken ct)
    {
        // The park poll starts at once because reading the flag back reports the set value, not a
        // motion still to begin.
        await SetParkAsync(parked: true, "park the mount", ct);
        await _rpc.PollUntilAsync(
            ct => ParkedAsync(ct),
            park => park.IsOn,
            PollInterval,
            ParkTimeout,
            delayFirst: false,
            $"The mount did not report itself parked within {ParkTimeout.TotalMinutes:F0} minutes.",
            ct);
    }

    /// <inheritdoc />
    /// <remarks>
    /// Clears the controller's park flag and polls until it reads back off.
    /// </remarks>
    public async Task UnparkAsync(CancellationToken ct)
    {
        await SetParkAsync(parked: false, "unpark the mount", ct);
        await _rpc.PollUntilAsync(
            ct => ParkedAsync(ct),
            park => !park.IsOn,
            PollInterval,
            UnparkTimeout,
            delayFirst: false,
            $"The mount did not report itself unparked within {UnparkTimeout.TotalMinutes:F0} minutes.",
            ct);
    }

    /// <inheritdoc />
    /// <remarks>
    /// <c>CmdMountGoHome</c> answers immediately and the homing itself goes on afterwards. <c>EvtMountGoHomeStop</c>
    /// is the firmware's own statement that homing is done, so the wait is subscribed before the command leaves and
    /// bounded by the home timeout.
    /// </remarks>
    public async Task GoHomeAsync(CancellationToken ct)
    {
        // Homing is the one mount wait that uses an event; arming first keeps a short home from
        // passing before the watch exists.
        await using var stopped = _rpc.Watch(evt => evt.EventPayloadCase == ResponseEvent.EventPayloadOneofCase.MountGoHomeStop, ct);
        await stopped.ArmedAsync(ArmTimeout, ct);

        await _rpc.ExecuteAsync(new RequestCommand
        {
            CommandType = CommandType.CmdMountGoHome,
            MountGoHome = new I_MountGoHome()
        }, "send the mount home", ct);

        await stopped.WaitAsync(HomeTimeout,
            $"The mount did not report reaching its home position within {HomeTimeout.TotalMinutes:F0} " +
            $"minutes.", ct);
        // Reached only after the event arrives; a timeout throws past it.
        _log.LogInformation("ASRPC [{Telescope}] mount reached home", _telescope);
    }

    /// <inheritdoc />
    public async Task SetTrackingAsync(bool enabled, CancellationToken ct) =>
        await _rpc.ExecuteAsync(new RequestCommand
        {
            CommandType = CommandType.CmdMountSetTrackOnoff,
            MountSetTrackOnoff = new I_MountSetTrackOnOff { IsOn = enabled }
        }, enabled ? "start tracking" : "stop tracking", ct);

    /// <inheritdoc />
    /// <remarks>Sends the goto stop and does not wait for the mount to come to rest.</remarks>
    public async Task StopAsync(CancellationToken ct)
    {
        // Returns as soon as the controller accepts the stop, so a caller that must know the mount
        // is at rest has to check that itself.
        await _rpc.ExecuteAsync(new RequestCommand
        {
            CommandType = CommandType.CmdMountStopGoto,
            MountStopGoto = new I_MountStopGoto()
        }, "stop the mount", ct);
    }

    /// <summary>
    /// Park and unpark share one command differing only in the flag, and what names the step in any
    /// failure message.
    /// </summary>
    private Task SetParkAsync(bool parked, string what, CancellationToken ct)
        => _rpc.ExecuteAsync(new RequestCommand
        {
            CommandType = CommandType.CmdMountSetParkOnoff,
            MountSetParkOnoff = new I_MountSetParkOnOff { IsOn = parked }
        }, what, ct);

    /// <summary>
    /// Each poll is a full request with its own new id.
    /// </summary>
    private Task<O_MountGetGotoing> GotoingAsync(CancellationToken ct) =>
        _rpc.ExecuteAsync(new RequestCommand
        {
            CommandType = CommandType.CmdMountGetGotoing,
            MountGetGotoing = new I_MountGetGotoing()
        }, "read whether the mount is still slewing", r => r.MountGetGotoing, ct);

    private Task<O_MountGetParkOnOff> ParkedAsync(CancellationToken ct) =>
        _rpc.ExecuteAsync(new RequestCommand
        {
            CommandType = CommandType.CmdMountGetParkOnoff,
            MountGetParkOnoff = new I_MountGetParkOnOff()
        }, "read whether the mount is parked", r => r.MountGetParkOnoff, ct);

    /// <summary>Closes the gRPC channel if one was ever opened.</summary>
    public ValueTask DisposeAsync() => _rpc.DisposeAsync();
}
