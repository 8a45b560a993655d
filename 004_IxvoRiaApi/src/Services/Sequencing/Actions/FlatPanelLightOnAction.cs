using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// Switches the flat panel light on at a stated brightness and waits until the panel confirms the
/// light is on, so the first flat exposure is not taken before the panel has lit.
/// </summary>
public sealed class FlatPanelLightOnAction : ISequenceAction
{
    public const string ActionTypeId = "FlatPanelLightOn";

    public const string BrightnessParameter = "Brightness";

    public SequenceActionDescriptor Descriptor { get; } = new(
        TypeId: ActionTypeId,
        Category: "Flat Panel",
        DisplayName: "Flat Panel: Turn Light On",
        IconHint: "lightbulb",
        Description: "Switches the flat panel's light on at a brightness and waits until the panel confirms it.",
        Parameters:
        [
            new SequenceParameterDescriptor(
                BrightnessParameter, ParameterDirection.In, "Int", Required: true,
                DefaultValueJson: null,
                Description: "Brightness in the flat panel's own units — for example up to 255 on "
                             + "many panels. Any whole number of 1 or more; a value above what the "
                             + "panel can do is applied as its maximum."),

            new SequenceParameterDescriptor(
                BrightnessParameter, ParameterDirection.Out, "Int", Required: false,
                DefaultValueJson: null,
                Description: "The brightness the panel reports once the light is on, which differs "
                             + "from the value asked for when the panel applied its own limit.")
        ],
        OutPorts: SequencePorts.Single,
        RestartPolicy: RestartPolicy.Rerun,
        RequiredOperation: "FlatPanel.LightOn");

    public async Task<SequenceActionResult> ExecuteAsync(SequenceActionContext ctx, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        // A required input that is missing fails here, before any progress message or device call.
        long requested = ctx.RequireInput(BrightnessParameter).AsInt();
        if (requested < 1)
        {
            // "On" means a brightness of at least 1; 0 would mean asking for light and silently
            // switching it off.
            throw new InvalidOperationException(
                $"The flat panel light cannot be switched on at brightness {requested}: a brightness is "
                + "a whole number of 1 or more, in the panel's own units. To switch the light off, use "
                + "Flat Panel: Turn Light Off.");
        }

        await ctx.ReportProgressAsync($"Switching the flat panel light on at brightness {requested}…", ct);

        IFlatPanelOps panel = await ctx.Devices.GetAsync<IFlatPanelOps>();
        // Values above int.MaxValue are clamped before the call, for example 5000000000 becomes
        // 2147483647. The panel may then lower that further to its own maximum.
        int applied = await panel.TurnLightOnAsync(ToDeviceUnits(requested), ct);

        // A difference between the requested and applied brightness is reported as progress, not
        // as an error; the run carries on at the level the panel applied.
        if (applied != requested)
        {
            // The panel may settle on a different level than asked for; the output parameter
            // reports the brightness actually in force.
            await ctx.ReportProgressAsync(
                $"Asked for brightness {requested}; this panel applied {applied}.", ct);
        }

        // The output takes the same name as the input but holds the applied brightness, so
        // downstream steps see what the panel really set.
        return new SequenceActionResult(
            Outputs: new Dictionary<string, SequenceValue>(StringComparer.Ordinal)
            {
                [BrightnessParameter] = SequenceValue.FromInt(applied)
            },
            "Out",
            null);
    }

    // Clamp rather than cast: a plain cast of a value beyond the int range would wrap to an
    // unrelated brightness the user never asked for.
    private static int ToDeviceUnits(long requested)
        => (int)Math.Min(requested, int.MaxValue);
}
