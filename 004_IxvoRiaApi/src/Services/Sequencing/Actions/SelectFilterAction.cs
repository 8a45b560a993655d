/*
 * Moves the filter wheel to a named filter and reports whether it actually moved. ExecuteAsync
 * first checks the shared Enabled switch; when it is off, the item skips the wheel and still
 * outputs Changed as false. Otherwise it reads and trims the required FilterName input, reports
 * progress, looks up the filter-wheel operations and awaits SelectAsync. The bool from SelectAsync
 * becomes the Changed output through the Changed helper.
 */
using System.Text.Json;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Events;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// Moves the filter wheel to a chosen filter and waits until it has stopped.
/// </summary>
public sealed class SelectFilterAction : ISequenceAction
{
    public const string ActionTypeId = "SelectFilter";

    /// <summary>The filter to select, by its name as the wheel reports it.</summary>
    public const string FilterNameParameter = "FilterName";

    /// <summary>True when the wheel actually moved; false when it was already on the filter.</summary>
    public const string ChangedParameter = "Changed";

    /// <summary>
    /// The Enabled entry here is the same switch that ExecuteAsync tests through
    /// ConditionalEquipmentAction.IsEnabled. FilterName is a required input; Changed is an optional
    /// output.
    /// </summary>
    public SequenceActionDescriptor Descriptor { get; } = new(
        TypeId: ActionTypeId,
        Category: "Filter Wheel",
        DisplayName: "Filter Wheel: Select Filter",
        IconHint: "filter",
        Description: "Moves the filter wheel to a named filter and waits until it " +
            "has settled.",
        Parameters:
        [
            ConditionalEquipmentAction.Enabled("Skip filter selection when false."),
            new SequenceParameterDescriptor(
                Name: FilterNameParameter,
                Direction: ParameterDirection.In,
                Type: SequenceValueTypes.String,
                Required: true,
                Description: "The filter's name as the controller reports it, for " +
                    "example Ha. Names are matched without regard to case."),
            new SequenceParameterDescriptor(
                Name: ChangedParameter,
                Direction: ParameterDirection.Out,
                Type: SequenceValueTypes.Bool,
                Required: false,
                Description: "True when the wheel actually moved; false when it was " +
                    "already on the filter or selection was skipped. Bind it to decide " +
                    "whether to refocus.")
        ],
        RequiredOperation: "FilterWheel.Select",
        CapabilityEnabledParameter: ConditionalEquipmentAction.EnabledParameter);

    public async Task<SequenceActionResult> ExecuteAsync(
        SequenceActionContext ctx,
        CancellationToken ct)
    {
        // A null context fails here, before any input or device is touched.
        ArgumentNullException.ThrowIfNull(ctx);

        // Even a skipped item produces a Changed output (false), so anything bound to it still
        // gets a value.
        if (!ConditionalEquipmentAction.IsEnabled(ctx))
            return Changed(false);

        // FilterName is required, so RequireInput is the read path; AsString turns the bound value
        // into text.
        var filter = ctx.RequireInput(FilterNameParameter).AsString();

        // An empty or whitespace-only name, such as "  ", stops the run with an error instead of
        // being sent to the wheel.
        if (string.IsNullOrWhiteSpace(filter))
        {
            throw new InvalidOperationException(
                "This item was given an empty filter name, so there is nothing to " +
                "select.");
        }

        // " Ha " becomes "Ha", so the progress text and the wheel call both use the trimmed name.
        filter = filter.Trim();

        await ctx.ReportProgressAsync($"Selecting the {filter} filter…", ct);

        var wheel = await ctx.Devices.GetAsync<IFilterWheelOps>();
        // SelectAsync's bool is passed through unchanged as the Changed output.
        var moved = await wheel.SelectAsync(filter, ct);

        return Changed(moved);
    }

    private static SequenceActionResult Changed(bool moved)
    {
        // The single key is ChangedParameter, looked up with an ordinal, case-sensitive comparer.
        IReadOnlyDictionary<string, SequenceValue> outputs =
            new Dictionary<string, SequenceValue>(StringComparer.Ordinal)
            {
                [ChangedParameter] = SequenceValue.FromBool(moved)
            };

        return new SequenceActionResult(outputs);
    }
}
