using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// <b>Guiding: Dither</b> — moves the lock position a little and waits for the guider to settle
/// again, so the next frame does not land on the same sensor pixels as the one before it.
/// </summary>
public sealed class DitherAction : ISequenceAction
{
    public const string ActionTypeId = "GuidingDither";

    public SequenceActionDescriptor Descriptor { get; } = new(
        TypeId: ActionTypeId,
        Category: "Guiding",
        DisplayName: "Guiding: Dither",
        IconHint: "shuffle",
        Description:
            "Moves the guider's lock position a little and waits until guiding has settled again. "
          + "On a NINA rig this goes through PHD2, which must be running.",
        Parameters:
        [
            ConditionalEquipmentAction.Enabled(
                "Skip this dither when false."),
            DitherParameters.Descriptor(enabledByDefault: true)
        ],
        OutPorts: SequencePorts.Single,
        RestartPolicy: RestartPolicy.Fail,
        RequiredOperation: "Guiding.Dither",
        WatcherInterruption: WatcherInterruptionPolicy.DeferUntilComplete,
        CapabilityEnabledParameter: ConditionalEquipmentAction.EnabledParameter);

    public async Task<SequenceActionResult> ExecuteAsync(SequenceActionContext ctx, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        // Disabled is a no-op rather than an error: a sequence that switches dithering off by
        // configuration must still end where it was pointing.
        if (!ConditionalEquipmentAction.IsEnabled(ctx))
        {
            return SequenceActionResult.Done;
        }

        // Two separate switches can skip a dither: the item-level Enabled parameter and the
        // enabled flag inside the settings object. Both must be on.
        DitherSettings settings = DitherParameters.Read(ctx, fallback: DitherSettings.Default);
        if (!settings.Enabled)
        {
            await ctx.ReportProgressAsync("Dithering is switched off on this item — skipping.", ct);
            return SequenceActionResult.Done;
        }

        await ctx.ReportProgressAsync(
            $"Dithering {settings.Amount:0.#}px and waiting for guiding to settle…",
            ct);

        IGuidingOps guiding = await ctx.Devices.GetAsync<IGuidingOps>();
        await guiding.DitherAsync(settings, ct);
        return SequenceActionResult.Done;
    }
}

/// <summary>
/// One definition of the <c>Dither</c> parameter every dithering item carries, so "Dither" and
/// "Expose" cannot drift onto different names or defaults.
/// </summary>
public static class DitherParameters
{
    public const string Settings = "Dither";

    /// <summary>
    /// The two JSON defaults differ only in "enabled". Keep every other field identical, or Dither
    /// and Expose would dither differently by default.
    /// </summary>
    public const string EnabledJson =
        "{\"enabled\":true,\"everyFrames\":1,\"amount\":3,\"raOnly\":false,"
      + "\"settlePixels\":1.5,\"settleSeconds\":10,\"settleTimeoutSeconds\":60}";

    public const string DisabledJson =
        "{\"enabled\":false,\"everyFrames\":1,\"amount\":3,\"raOnly\":false,"
      + "\"settlePixels\":1.5,\"settleSeconds\":10,\"settleTimeoutSeconds\":60}";

    /// <summary>
    /// The parameter. <paramref name="enabledByDefault"/> is per item rather than one shared
    /// default, because the two callers want opposite things: an explicit "Dither" item exists
    /// <i>to</i> dither, while an "Expose" step exists to take a frame and turning dithering on
    /// there is an opt-in.
    /// </summary>
    public static SequenceParameterDescriptor Descriptor(bool enabledByDefault)
        => new(Settings, ParameterDirection.In, "DitherSettings", false,
            enabledByDefault ? EnabledJson : DisabledJson,
            enabledByDefault
                ? "How far to dither and what counts as settled afterwards. Distances are in GUIDER "
                  + "pixels. 'everyFrames' is ignored here — this item dithers once."
                : "Whether to dither between this step's frames, how often, and what counts as "
                  + "settled. Off unless you switch it on. Distances are in GUIDER pixels.");

    public static DitherSettings Read(SequenceActionContext ctx, DitherSettings fallback)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        if (!ctx.TryGetInput(Settings, out SequenceValue value))
        {
            return fallback;
        }
        // An input that is present is normalized; the fallback is returned as it is, so callers
        // should pass already-valid settings.
        return value.AsObject<DitherSettings>(ctx.Types).Normalized();
    }
}
