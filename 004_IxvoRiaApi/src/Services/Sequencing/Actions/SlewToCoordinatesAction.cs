using System.Text.Json;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Events;
using static System.StringComparer;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// Points the mount at a target and holds the sequence until the mount has
/// settled.
/// </summary>
public sealed class SlewToCoordinatesAction : ISequenceAction
{
    /// <summary>
    /// Registry id for this action; saved sequences refer to the item by this string.
    /// </summary>
    public const string ActionTypeId = "MountSlew";

    /// <summary>The J2000 coordinates to point at, as the spec's complex value.</summary>
    public const string TargetParameter = "Target";

    /// <summary>How the slew should centre on the target once it lands.</summary>
    public const string CenteringParameter = "Centering";

    /// <summary>The centring settings used when this item was added before the
    /// parameter existed — off, so saved sequences keep their behaviour.</summary>
    public const string DisabledCenteringJson =
        """{"enabled":false,"toleranceArcmin":3,"maxAttempts":3,"exposureSeconds":0}""";

    /// <summary>
    /// The centring input has a default, so older saved items without it still load and slew
    /// without centring.
    /// </summary>
    public SequenceActionDescriptor Descriptor { get; } = new(
        TypeId: ActionTypeId,
        Category: "Mount",
        DisplayName: "Mount: Slew to Coordinates",
        IconHint: "compass",
        Description: "Points the mount at a target and waits until it has settled.",
        Parameters:
        [
            new SequenceParameterDescriptor(
                Name: TargetParameter,
                Direction: ParameterDirection.In,
                Type: SequenceValueTypes.ObjectCoordinates,
                Required: true,
                Description: "Where to point: J2000 right ascension in hours and " +
                    "declination in degrees."),
            new SequenceParameterDescriptor(
                Name: CenteringParameter,
                Direction: ParameterDirection.In,
                Type: SequenceValueTypes.CenteringSettings,
                Required: false,
                Description: "Plate-solve after the slew and correct until the " +
                    "target is really centred. Off by default; needs a controller " +
                    "that can plate-solve on request.",
                DefaultValueJson: DisabledCenteringJson),
            new SequenceParameterDescriptor(
                Name: TargetParameter,
                Direction: ParameterDirection.Out,
                Type: SequenceValueTypes.ObjectCoordinates,
                Required: false,
                Description: "The target that was slewed to, so later items can " +
                    "use it without being wired back to the sequence input.")
        ],
        RequiredOperation: "Mount.Slew");

    public async Task<SequenceActionResult> ExecuteAsync(
        SequenceActionContext ctx,
        CancellationToken ct)
    {
        // Read as a typed object through the context's type registry, so a wrongly shaped value
        // fails here before the mount moves.
        var target = ctx.RequireInput(TargetParameter)
            .AsObject<ObjectCoordinates>(ctx.Types);

        var centering = ReadCentering(ctx);

        // A mount part need not have a plate solver behind it. Without this
        // check a sequence built expecting to centre just slews the mount short
        // of its target and does nothing about it.
        if (centering.Enabled && !ctx.Devices.RunSupports("Mount.Center"))
        {
            throw new InvalidOperationException(
                "This slew is set to plate-solve and centre, but the telescope it " +
                "is running on cannot plate-solve on request. Switch centring off " +
                "on this item, or run the sequence on a controller that can.");
        }

        // Invariant formatting keeps the tolerance written the same on every host, for example
        // 2.5′ and never 2,5′.
        await ctx.ReportProgressAsync(
            centering.Enabled
                ? FormattableString.Invariant($"Slewing to {Describe(target)} and centring to {centering.ToleranceArcmin:0.#}′…")
                : $"Slewing to {Describe(target)}…",
            ct);

        var mount = await ctx.Devices.GetAsync<IMountOps>();
        // Centring settings are passed even when off, so the mount call alone decides whether to
        // plate-solve after landing.
        await mount.SlewAsync(target, centering, ct);

        // The target is handed back unchanged so later items can reuse it without being wired to
        // the sequence input.
        IReadOnlyDictionary<string, SequenceValue> outputs =
            new Dictionary<string, SequenceValue>(Ordinal)
            {
                [TargetParameter] = SequenceValue.FromObject(
                    SequenceValueTypes.ObjectCoordinates,
                    target,
                    ctx.Types)
            };

        return new SequenceActionResult(outputs);
    }

    /// <summary>
    /// Normalized runs on wired values only; the off default is returned as it stands.
    /// </summary>
    private static CenteringSettings ReadCentering(SequenceActionContext ctx)
    {
        // Optional input: a caller that builds its own plan need not wire it.
        if (!ctx.TryGetInput(CenteringParameter, out var raw))
            return CenteringSettings.Off;

        return raw.AsObject<CenteringSettings>(ctx.Types).Normalized();
    }

    /// <summary>
    /// Example: RA 5.5 and Dec -5.3914 give "5.5h -5.391°", and a declination of zero prints as
    /// "+0°".
    /// </summary>
    private static string Describe(ObjectCoordinates target) =>
        // RA in hours and a signed declination, without depending on the host's culture.
        FormattableString.Invariant($"{target.RaHours:0.###}h {target.DecDegrees:+0.###;-0.###;+0}°");
}
