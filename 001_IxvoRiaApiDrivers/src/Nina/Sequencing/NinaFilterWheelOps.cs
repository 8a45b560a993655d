using System.Net.Http;

using IxvoRia.Api.Drivers.Sequencing;

using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Nina.Sequencing;

/// <summary>
///     Changes the filter by driving NINA itself: the call goes to NINA's
///     own filter wheel, and NINA moves it. NINA is a client of the wheel
///     exactly as IxvoRia is, so selecting a filter needs NINA's
///     co-operation.
/// </summary>
/// <remarks>
///     The HTTP connection is owned by this instance and closed in
///     <see cref="DisposeAsync" />.
/// </remarks>
public sealed class NinaFilterWheelOps : IFilterWheelOps, IAsyncDisposable
{
    /// <summary>
    /// Each check of the wheel waits this long first, so the first reading after a change request
    /// comes at least half a second later.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// How long a selection may take before it is reported as wedged. The same value appears in the
    /// operator's message, in whole minutes.
    /// </summary>
    private static readonly TimeSpan SelectTimeout = TimeSpan.FromMinutes(2);

    private readonly NinaApiClient _api;

    private readonly ILogger _log;

    private readonly string _telescope;

    /// <summary>One connection for the whole open/exposure/close lifecycle.</summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Every instance opens its own connection to the API and owns it until it is disposed.
    /// </summary>
    public NinaFilterWheelOps(SequencerRunContext ctx, ILogger log)
    {
        _log = log;
        _telescope = ctx.TelescopeName;
        _api = new NinaApiClient(_http, ctx.Host, ctx.ApiPort, log, "v2");
    }

    public async Task<IReadOnlyList<string>> GetFilterNamesAsync(CancellationToken ct)
    {
        var info = await ReadAsync(ct);
        // Slots with blank names are left out, so they are never listed or offered for selection.
        return [.. Slots(info).Select(f => f.Name)];
    }

    public async Task<bool> SelectAsync(string filterName, CancellationToken ct)
    {
        // The wheel is read once up front, so the connection check, the name lookup and the
        // already-selected check all use the same reading.
        var current = await ReadAsync(ct);

        if (!current.Connected)
        {
            throw new InvalidOperationException(
                "NINA has no filter wheel connected, so the filter cannot be changed. "
                + "Connect it in NINA's equipment tab and run the sequence again.");
        }

        var slots = Slots(current);
        // Names match without regard to case. If two slots share a name, the first one listed is
        // the one used.
        var target = slots.FirstOrDefault(f => string.Equals(f.Name, filterName, StringComparison.OrdinalIgnoreCase));
        if (target is null)
        {
            throw new InvalidOperationException(
                $"This wheel has no filter called '{filterName}'. It carries: "
                + (slots.Count == 0 ? "no filters at all." : string.Join(", ", slots.Select(f => f.Name)) + "."));
        }

        // Nothing is sent when the filter is already selected. A return of false means nothing
        // moved, and true means a move was asked for and confirmed.
        if (IsSelected(current, target))
        {
            return false;
        }

        try
        {
            await _api.ChangeFilterAsync(target.Id, ct);
        }
        catch (NinaApiException ex)
        {
            throw new InvalidOperationException(
                $"NINA refused to change to the '{target.Name}' filter: {ex.Message}", ex);
        }

        _log.LogInformation(
            "NINA [{Telescope}] selecting filter {Filter} (slot {Slot})", _telescope, target.Name, target.Id);

        // The deadline is measured from after NINA accepted the change. The loop always runs at
        // least once, so there is always a last reading to report.
        var deadline = DateTime.UtcNow + SelectTimeout;
        NinaFilterWheelInfo last;
        do
        {
            ct.ThrowIfCancellationRequested();
            await Task.Delay(PollInterval, ct);
            last = await ReadAsync(ct);
            // A matching selection only counts once the wheel has also stopped, because it may
            // report the target while still turning.
            if (IsSelected(last, target) && !last.IsMoving)
            {
                return true;
            }
        }
        while (DateTime.UtcNow < deadline);

        // The last reading feeds the message, so the operator sees where the wheel actually ended
        // up.
        throw new TimeoutException(Wedged(target, last));
    }

    /// <summary>
    ///     Why a wheel that will not settle on the asked filter is reported as it is. A wheel that stops
    ///     somewhere it should not is a wheel that tells the truth, and the message says where to look.
    ///     A wheel that still claims it is turning with no filter selected is not slow — it is stuck, and
    ///     the only thing that moves it again is the driver being let go off the wheel and claimed again.
    /// </summary>
    internal static string Wedged(NinaFilter target, NinaFilterWheelInfo current)
    {
        // A null selection or a selection with a null name is both reported as "no filter".
        var state = current.SelectedFilter?.Name is { } selected ? $"'{selected}'" : "no filter";
        var timer = $"The filter wheel did not reach '{target.Name}' within {SelectTimeout.TotalMinutes:F0} minutes. "
                    + $"NINA reports {state} selected and the "
                    + $"wheel {(current.IsMoving ? "still turning" : "stopped")}.";

        // The reconnect advice is added only when the wheel reports turning with nothing selected.
        // A wheel that stopped on the wrong filter gets just the bare report.
        return current is { IsMoving: true, SelectedFilter: null }
            ? timer + " A wheel that reports turning with nothing selected is a stuck driver rather than a slow wheel: "
                    + "in NINA, disconnect the filter wheel, rescan, and connect it again."
            : timer;
    }

    /// <summary>
    /// A null filter list is treated as empty, so an unconfigured wheel has no slots and is never
    /// an error.
    /// </summary>
    private static List<NinaFilter> Slots(NinaFilterWheelInfo info)
        => (info.AvailableFilters ?? Array.Empty<NinaFilter>())
        .Where(f => !string.IsNullOrWhiteSpace(f.Name))
        .ToList();

    private static bool IsSelected(NinaFilterWheelInfo info, NinaFilter target)
    {
        var selected = info.SelectedFilter;
        // A match on either the slot id or the name is enough. This still recognises the filter
        // when NINA reports only one of them consistently.
        return selected is not null
               && (selected.Id == target.Id || string.Equals(selected.Name, target.Name, StringComparison.OrdinalIgnoreCase));
    }

    private async Task<NinaFilterWheelInfo> ReadAsync(CancellationToken ct)
    {
        try
        {
            // API failures are rethrown as InvalidOperationException with a plain-words reason.
            // Cancellation still passes through unchanged.
            return await _api.GetFilterWheelInfoAsync(ct);
        }
        catch (NinaApiException ex)
        {
            throw new InvalidOperationException(
                $"NINA could not report the filter wheel's state: {ex.Message}", ex);
        }
    }

    public ValueTask DisposeAsync()
    {
        _http.Dispose();
        return ValueTask.CompletedTask;
    }
}
