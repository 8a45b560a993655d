using IxvoRia.Api.Drivers.Nina.Phd2;
using IxvoRia.Api.Drivers.Sequencing;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Nina.Sequencing;

/// <summary>
/// Guiding of a NINA rig. Start, stop and clearing the calibration go to NINA's guider
/// (<c>/equipment/guider/*</c>); NINA's API has no dither, so the dither goes to the PHD2 that
/// NINA guides with, on the same host (<see cref="Phd2Client.DefaultPort"/>), and waits for its
/// <c>SettleDone</c>.
/// </summary>
public sealed class NinaGuidingOps : IGuidingOps
{
    /// <summary>Calibration included, guiding must be under way within this time.</summary>
    private static readonly TimeSpan StartTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan Phd2ConnectTimeout = TimeSpan.FromSeconds(15);

    private readonly SequencerRunContext _ctx;
    private readonly ILogger _log;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly NinaApiClient _api;
    private Phd2Client? _phd2;

    /// <summary>Set by <see cref="ClearCalibrationAsync"/>: the next start asks for a calibration.</summary>
    private bool _calibrateNext;

    public NinaGuidingOps(SequencerRunContext ctx, ILogger log)
    {
        _ctx = ctx;
        _log = log;
        _api = new NinaApiClient(_http, ctx.Host, ctx.ApiPort, log, "v2");
    }

    /// <summary>Starts guiding and resolves once NINA's guider reports <c>Guiding</c>.</summary>
    public async Task StartAsync(CancellationToken ct)
    {
        var info = await _api.GetGuiderInfoAsync(ct);
        if (!info.Connected)
        {
            throw new InvalidOperationException(
                "NINA has no guider connected, so guiding cannot start. Connect it in NINA's equipment tab and run the sequence again.");
        }

        await _api.StartGuidingAsync(_calibrateNext, ct);
        _calibrateNext = false;

        var deadline = DateTime.UtcNow + StartTimeout;
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(PollInterval, ct);
            info = await _api.GetGuiderInfoAsync(ct);
            if (IsGuiding(info.State))
            {
                _log.LogInformation("NINA [{Telescope}] guiding", _ctx.TelescopeName);
                return;
            }

            if (!info.Connected)
            {
                throw new InvalidOperationException("NINA's guider disconnected while guiding was starting.");
            }
        }

        throw new TimeoutException(
            $"NINA's guider was not guiding {StartTimeout.TotalMinutes:F0} minutes after the start (last state: {info.State}). " +
            "Check the guide camera and that there is a usable star in the frame.");
    }

    public Task StopAsync(CancellationToken ct) => _api.StopGuidingAsync(ct);

    /// <summary>Clears NINA's guider calibration and asks the next start to calibrate.</summary>
    public async Task ClearCalibrationAsync(CancellationToken ct)
    {
        await _api.ClearGuiderCalibrationAsync(ct);
        _calibrateNext = true;
    }

    /// <summary>Dithers through PHD2 and waits until it has settled; a disabled policy does nothing.</summary>
    public async Task DitherAsync(DitherSettings settings, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (!settings.Enabled)
        {
            return;
        }

        var s = settings.Normalized();
        var phd2 = await ConnectPhd2Async(ct);
        await phd2.DitherAsync(s.Amount, s.RaOnly, s.SettlePixels, s.SettleSeconds, s.SettleTimeoutSeconds, ct);
        _log.LogInformation("NINA [{Telescope}] dither of {Amount} px settled", _ctx.TelescopeName, s.Amount);
    }

    /// <summary>NINA names the state "Guiding" while corrections are being made.</summary>
    internal static bool IsGuiding(string? state) =>
        string.Equals(state, "Guiding", StringComparison.OrdinalIgnoreCase);

    private async Task<Phd2Client> ConnectPhd2Async(CancellationToken ct)
    {
        if (_phd2 is null)
        {
            _phd2 = new Phd2Client(_ctx.Host, Phd2Client.DefaultPort, _ => { }, _ => { }, _log);
            _phd2.Start();
        }

        var deadline = DateTime.UtcNow + Phd2ConnectTimeout;
        while (!_phd2.IsConnected)
        {
            if (DateTime.UtcNow >= deadline)
            {
                throw new InvalidOperationException(
                    $"IxvoRia could not reach PHD2 on {_ctx.Host}:{Phd2Client.DefaultPort} to dither. " +
                    "Enable PHD2's server (Tools > Enable Server) and run the sequence again.");
            }

            await Task.Delay(200, ct);
        }

        return _phd2;
    }

    public async ValueTask DisposeAsync()
    {
        if (_phd2 is not null)
        {
            await _phd2.DisposeAsync();
        }

        _http.Dispose();
    }
}
