namespace IxvoRia.Api.Drivers.Nina;

/// <summary>
/// What a capture gate made of the host's version report. A refused verdict is meant to be
/// surfaced with its message and nothing further asked of the host.
/// </summary>
public readonly record struct NinaCaptureGateResult(NinaCaptureVerdict Verdict, string Message);

/// <summary>
/// Decides whether NINA's Advanced API is new enough for us to ask for sequence frames.
///
/// <para>Older plugins have no imageType parameter and record everything they shoot as a
/// snapshot, so a sequence capture against one would be saved as snapshots and never imported.
/// A version that is too old or cannot be read comes back with a message for the user; a new
/// enough one passes with none.</para>
/// </summary>
public static class NinaCaptureVersionGate
{
    /// <summary>
    /// The first plugin version that understands the imageType parameter.
    /// </summary>
    public static readonly Version Minimum = new(2, 2, 14, 0);

    public static NinaCaptureGateResult Inspect(string? rawVersion)
    {
        // The report may be empty (e.g. only the API version was requested). That is not the
        // same as an old plugin, and the caller decides what to do with it.
        var shown = string.IsNullOrWhiteSpace(rawVersion) ? "(nothing)" : rawVersion.Trim();

        // A blank or unparsable report comes back Unreadable, kept apart from TooOld so the caller
        // can treat it differently.
        if (!NinaPluginVersion.TryParse(rawVersion, out var version))
        {
            return new NinaCaptureGateResult(
                NinaCaptureVerdict.Unreadable,
                $"NINA reported the Advanced API version as '{shown}', which is not a version " +
                $"IxvoRia can compare. If this plugin is older than {Minimum}, every frame a " +
                "sequence captures would be saved as a snapshot and never imported.");
        }

        if (version >= Minimum)
        {
            // A passing verdict always carries an empty message, never null.
            return new NinaCaptureGateResult(NinaCaptureVerdict.Honoured, string.Empty);
        }

        return new NinaCaptureGateResult(
            NinaCaptureVerdict.TooOld,
            $"NINA's Advanced API plugin is version {shown}, and a sequence capture needs {Minimum} or newer. " +
            "Older plugins have no imageType parameter and record " +
            "everything they shoot as a snapshot, so your frames would be saved as snapshots and never imported into IxvoRia. Update the Advanced API plugin in NINA and try again.");
    }
}
