using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Drivers.StellaVita.Wire;
using IxvoRia.Api.Drivers.Workshop;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace IxvoRia.Api.Drivers.StellaVita.Sequencing;

/// <summary>
/// Sequence-runner filter-wheel operations over the StellaVita controller's gRPC service: slot
/// selection and the wheel's filter names.
///
/// <para>
/// A selection is sent as a slot-number command and then confirmed by polling the wheel's reported
/// slot until it matches the requested one, or until <see cref="SelectTimeout"/> runs out.
/// </para>
/// </summary>
public sealed class StellaVitaFilterWheelOps : IFilterWheelOps
{
    /// <summary>
    /// The interval for reading the selected slot while a move is confirmed.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// How long a move may run before the selection is given up on.
    /// </summary>
    private static readonly TimeSpan SelectTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// One named slot as the controller enumerates it: its slot number and its filter label.
    /// </summary>
    private sealed record Slot(int Number, string Name);

    private readonly StellaVitaSequencerConnection _rpc;
    private readonly ILogger _log;
    private readonly string _telescope;

    public StellaVitaFilterWheelOps(SequencerRunContext ctx, ILogger log, int? port = null)
    {
        _log = log;
        _telescope = ctx.TelescopeName;
        _rpc = new StellaVitaSequencerConnection(ctx, log, port);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> GetFilterNamesAsync(CancellationToken ct)
    {
        var names = new List<string>();
        // Only labelled slots are listed, in wheel order; an unconnected wheel is not rejected
        // here, unlike in SelectAsync.
        names.AddRange(Named(await BundleAsync(ct)).Select(slot => slot.Name));
        return names;
    }

    /// <inheritdoc />
    public async Task<bool> SelectAsync(string filterName, CancellationToken ct)
    {
        var bundle = await BundleAsync(ct);
        if (!bundle.IsConnected)
            throw new InvalidOperationException(
                "The StellaVita controller has no filter wheel connected, so the filter cannot be changed. " +
                "Connect it in the controller's equipment settings and run the sequence again.");

        var named = Named(bundle);
        // Names match ignoring case, and on duplicate names the first slot in wheel order wins.
        var target = named.FirstOrDefault(slot =>
            string.Equals(slot.Name, filterName, StringComparison.OrdinalIgnoreCase));
        if (target is null)
            throw new InvalidOperationException(
                $"This wheel has no filter called '{filterName}'. It carries: " +
                (named.Count == 0 ? "no named filters at all." : string.Join(", ", named.Select(s => s.Name)) + "."));

        // Already on the target: no command is sent and false reports that nothing moved.
        if (bundle.SlotNumber == target.Number)
            return false;

        await _rpc.ExecuteAsync(new RequestCommand
        {
            CommandType = CommandType.CmdFilterwheelSetSlotNumber,
            FilterwheelSetSlotNumber = new I_FilterwheelSetSlotNumber { Number = target.Number }
        }, $"change to the '{target.Name}' filter", ct);
        _log.LogInformation("ASRPC [{Telescope}] selecting filter {Filter} (slot {Slot})",
            _telescope, target.Name, target.Number);

        // Completion is taken from the reported slot number, not the command's acknowledgment,
        // since the wheel is still moving when the command returns.
        await _rpc.PollUntilAsync(SlotAsync, slot => slot.Number == target.Number, PollInterval, SelectTimeout,
            true, $"The filter wheel did not reach '{target.Name}' within {SelectTimeout.TotalMinutes:F0} " +
                  "minutes.", ct);
        return true;
    }

    /// <summary>
    /// The wheel bundle's named filters for the sequence: one per slot that carries a label, in the
    /// order the wheel supplied.
    /// </summary>
    /// <remarks>
    /// The slot-number and slot-name streams are joined positionally. When their lengths differ, the
    /// slots are numbered from 1 instead. Slots with an empty name are skipped.
    /// </remarks>
    private List<Slot> Named(O_FilterwheelGetDataBundle bundle)
    {
        var numbers = bundle.SlotNumberArray;
        var names = bundle.SlotNameArray;
        // With no names there are no slots to number, so the mismatch is not worth a warning.
        if (numbers.Count != names.Count && names.Count > 0)
            _log.LogWarning(
                "ASRPC [{Telescope}] filter wheel reported {Numbers} slot numbers for {Names} slot names; " +
                "falling back to 1-based slot numbering", _telescope, numbers.Count, names.Count);

        var slots = new List<Slot>(names.Count);
        for (var i = 0; i < names.Count; i++)
            if (!string.IsNullOrWhiteSpace(names[i]))
                slots.Add(new Slot(numbers.Count == names.Count ? numbers[i] : i + 1, names[i]));
        return slots;
    }

    /// <summary>
    /// The wheel bundle: whether the wheel is connected, its current slot, and its slot numbers and names.
    /// </summary>
    private Task<O_FilterwheelGetDataBundle> BundleAsync(CancellationToken ct) =>
        _rpc.ExecuteAsync(new RequestCommand
        {
            CommandType = CommandType.CmdFilterwheelGetDataBundle,
            FilterwheelGetDataBundle = new I_FilterwheelGetDataBundle()
        }, "read the filter wheel's filters", r => r.FilterwheelGetDataBundle, ct);

    private Task<O_FilterwheelGetSlotNumber> SlotAsync(CancellationToken ct) =>
        _rpc.ExecuteAsync(new RequestCommand
        {
            CommandType = CommandType.CmdFilterwheelGetSlotNumber,
            FilterwheelGetSlotNumber = new I_FilterwheelGetSlotNumber()
        }, "read which filter is selected", r => r.FilterwheelGetSlotNumber, ct);

    /// <summary>Disposes the controller connection.</summary>
    public ValueTask DisposeAsync() => _rpc.DisposeAsync();
}
