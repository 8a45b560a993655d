using System.Globalization;
using IxvoRia.Api.Drivers.Sequencing;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Indigo.Sequencing;

/// <summary>
/// Filter selection for a telescope driven by an INDIGO filter wheel, addressed by
/// <b>name</b>.
///
/// <para>
/// The requested name is looked up among the wheel's slots before the wheel moves. After the
/// move, the slot the wheel reports is checked against the one that was asked for.
/// </para>
///
/// <para>
/// The menu is read out of the wheel's <c>WHEEL_SLOT_NAME</c> when the driver publishes
/// names. Otherwise it is built from <c>WHEEL_SLOT</c>'s limits, and the slot numbers stand in
/// as the names. An unnamed wheel therefore still offers its slots rather than answering that
/// no filter was found.
/// </para>
/// </summary>
public sealed class IndigoFilterWheelOps : IFilterWheelOps
{
    /// <summary>
    /// A wheel that will not report its new slot inside this window is treated as stalled.
    /// </summary>
    private static readonly TimeSpan SelectTimeout = TimeSpan.FromMinutes(2);

    private readonly IndigoRigSession _rig;
    private readonly ILogger _log;
    private const string SlotProperty = "WHEEL_SLOT";
    private const string NamesProperty = "WHEEL_SLOT_NAME";
    private const string NamePrefix = "SLOT_NAME_";
    private bool _unnamedLogged;

    public IndigoFilterWheelOps(IndigoRigSession session, ILogger log)
    {
        _rig = session;
        _log = log;
    }

    public async Task<IReadOnlyList<string>> GetFilterNamesAsync(CancellationToken ct)
    {
        var (_, _, filters) = await ReadAsync(ct);
        return [.. filters.OrderBy(filter => filter.Slot).Select(filter => filter.Name)];
    }

    public async Task<bool> SelectAsync(string filterName, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filterName);
        var (client, wheel, filters) = await ReadAsync(ct);
        var wanted = filterName.Trim();
        // Matching trims both sides and ignores case, so " Red" and "red" select the same slot;
        // with duplicate names, the first in published order wins.
        var match = filters.FirstOrDefault(filter =>
            string.Equals(filter.Name.Trim(), wanted, StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            // The list of available filters is sorted by slot, matching GetFilterNamesAsync, so
            // the error shows the same menu the sequence offers.
            throw new InvalidOperationException(
                $"This telescope has no filter called '{filterName}'. It has: " +
                $"{string.Join(", ", filters.OrderBy(filter => filter.Slot).Select(filter => filter.Name))}.");
        }

        // Nothing to do: the wheel reports exactly this slot, so skip the move rather than
        // milling the wheel round to where it already is.
        var landedOn = client.Get(wheel, SlotProperty)?["SLOT"]?.AsNumber();
        // Rounding tolerates a driver that reports the slot as a fractional double, so 2.9999
        // still counts as slot 3; false tells the caller that no move was made.
        if (landedOn is { } current && (int)Math.Round(current) == match.Slot)
        {
            _log.LogDebug(
                "INDIGO [{Telescope}] '{Wheel}' is already on {Filter} (slot {Slot})",
                _rig.Context.TelescopeName, wheel, match.Name, match.Slot);
            return false;
        }

        _log.LogInformation(
            "INDIGO [{Telescope}] '{Wheel}' selecting {Filter} (slot {Slot})",
            _rig.Context.TelescopeName, wheel, match.Name, match.Slot);
        try
        {
            await client.SetAsync(
                wheel, SlotProperty,
                new Dictionary<string, object?>(StringComparer.Ordinal) { ["SLOT"] = (double)match.Slot },
                SelectTimeout, ct);
        }
        catch (TimeoutException)
        {
            // The first timeout's message is replaced with one naming the target and the slot the
            // property last held, so the log says where the wheel stopped.
            throw new TimeoutException(Wedged(wheel, client, match));
        }

        // The slot is re-read after the move finished, because completing the set does not by
        // itself show that the wheel landed on the requested slot.
        var landed = client.Get(wheel, SlotProperty)?["SLOT"]?.AsNumber();
        if (landed is not { } now || (int)Math.Round(now) != match.Slot)
        {
            // Reporting idle on the wrong slot is still a wrong filter, and the property says which
            // one it is — say so rather than reporting success.
            throw new InvalidOperationException(
                $"'{wheel}' reported the filter change as finished but is on {Describe(filters, landed)}, not '{match.Name}' (slot {match.Slot}). Frames taken " +
                "now would be labelled with the wrong filter.");
        }

        return true;
    }

    /// <summary>
    /// Names only what the server can prove — the slot the property last read — and never what
    /// the wheel will do next.
    /// </summary>
    private static string Wedged(string wheel, IndigoClient client, FilterSlot target)
    {
        var slot = client.Get(wheel, SlotProperty)?["SLOT"]?.AsNumber();
        // NaN is screened out before rounding, since casting a rounded NaN to int gives no
        // meaningful slot number.
        var frame = slot is { } now && !double.IsNaN(now)
            ? $"slot {(int)Math.Round(now)}" : "an unknown slot";
        return $"'{wheel}' did not reach '{target.Name}' (slot {target.Slot}) within {SelectTimeout.TotalMinutes:F0} minutes — it is still on {frame}. Check that the " +
               "wheel is connected and can turn freely.";
    }

    private static string Describe(IReadOnlyList<FilterSlot> slots, double? landed)
    {
        if (landed is not { } now || double.IsNaN(now))
        {
            return "no slot it will report";
        }

        var slot = (int)Math.Round(now);
        return slots.FirstOrDefault(filter => filter.Slot == slot) is { } named
            ? $"'{named.Name}' (slot {slot})"
            : $"slot {slot}";
    }

    private async Task<(IndigoClient Client, string Wheel, IReadOnlyList<FilterSlot> Filters)> ReadAsync(
        CancellationToken ct)
    {
        var client = await _rig.ClientAsync(ct);
        var wheel = await _rig.RequireAsync(IndigoRole.FilterWheel, ct);
        // WHEEL_SLOT is required even when names exist, because the move and the landing check
        // both write and read it.
        if (client.Get(wheel, SlotProperty) is null)
        {
            throw new CapabilityUnavailableException(
                $"'{wheel}' does not publish {SlotProperty}, so IxvoRia cannot move it to a " +
                "filter. Check that the wheel is connected in your INDIGO client.");
        }

        return (client, wheel, SlotsOf(client, wheel));
    }

    /// <summary>
    /// One entry per slot, read from the wheel.
    /// </summary>
    private IReadOnlyList<FilterSlot> SlotsOf(IndigoClient client, string wheel)
    {
        var names = client.Get(wheel, NamesProperty);
        if (names is { Items.Count: > 0 })
        {
            var found = new List<FilterSlot>();
            foreach (var (item, value) in names.Items)
            {
                // Only items shaped like SLOT_NAME_<n> with an integer suffix become slots, and n
                // is taken as the slot number, so entries need not arrive in order.
                if (item.StartsWith(NamePrefix, StringComparison.Ordinal) &&
                    int.TryParse(item.AsSpan(NamePrefix.Length), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out var slot))
                {
                    var published = value.AsText();
                    // A blank published name falls back to the slot number, so every entry still
                    // has something to select by.
                    found.Add(new FilterSlot(slot,
                        string.IsNullOrWhiteSpace(published)
                            ? slot.ToString(CultureInfo.InvariantCulture) : published));
                }
            }

            // If names were published but none parsed, the code drops through to the limits-based
            // menu rather than returning an empty list.
            if (found.Count > 0)
            {
                return found;
            }
        }

        // Unnamed: the slots stand in for the names, and the limits say which exist. A driver
        // that publishes <c>WHEEL_SLOT</c> but no bounds still yields a single position to
        // address.
        var slotLimits = client.Get(wheel, SlotProperty)?["SLOT"];
        // Missing or NaN bounds default to a minimum of 1 and a maximum equal to the minimum, for
        // example min 1 and max 1, which gives just slot 1.
        var minimum = slotLimits?.Min is { } min && !double.IsNaN(min) ? (int)Math.Round(min) : 1;
        var maximum = slotLimits?.Max is { } max && !double.IsNaN(max) ? (int)Math.Round(max) : minimum;
        // The flag keeps the unnamed-wheel notice to once per instance, since every list and
        // select call rebuilds the menu.
        if (!_unnamedLogged)
        {
            _unnamedLogged = true;
            _log.LogInformation(
                "INDIGO [{Telescope}] '{Wheel}' publishes no {Property}, so its filters are known only by slot number ({First}–{Last}). Name them in your INDIGO client and the sequence can ask for them by name.",
                _rig.Context.TelescopeName, wheel, NamesProperty, minimum, maximum);
        }

        // Math.Max(1, …) keeps at least one slot when max is below min; for example, min 3 and max
        // 1 gives just slot 3.
        return [.. Enumerable.Range(minimum, Math.Max(1, maximum - minimum + 1))
            .Select(slot => new FilterSlot(slot, slot.ToString(CultureInfo.InvariantCulture)))];
    }

    private sealed record FilterSlot(int Slot, string Name);

    /// <summary>
    /// Disposing the ops also disposes the rig session it was built with.
    /// </summary>
    public ValueTask DisposeAsync() => _rig.DisposeAsync();
}
