namespace IxvoRia.Api.Drivers.AsiAir.Sequencing;

using System.Collections.Generic;

/// <summary>
/// The JSON-RPC <c>method</c> names IxvoRia sends to a sequencing AsiAir,
/// gathered in one place so <see cref="AsiAirSequencerOps"/>,
/// <see cref="AsiAirImageIngestWorker"/> and the tests all spell them the same
/// way.
/// </summary>
/// <remarks>
/// The authoritative source for every spelling here is
/// <c>docs/asiair/sequencer-protocol.md</c> — read it before relying on any of
/// the names below. In brief: two of these are verified against the real
/// firmware (<see cref="ScopeAbortSlew"/> and the tracking-ON half of
/// <see cref="ScopeSetTrackState"/>), and the rest are inferred from the
/// guider's PHD2 lineage, with no confirming capture.
///
/// Not represented here, even though the real sequencer has methods for them:
/// Plan / edit_sequence / run_sequence / query_sequence / stop_sequence (the
/// autorun engine — IxvoRia drives per-exposure orchestration itself, so it
/// never asks the AsiAir to run an unattended plan) and the polar-align /
/// auto-goto verbs. Add a constant here and a method on
/// <see cref="AsiAirSequencerOps"/> if either is ever ported.
/// </remarks>
public static class AsiAirSequencerVerbs
{
    /// <summary>
    /// The sequencer-protocol document. Cited in the remediation for an
    /// <see cref="Unverified"/> verb whose first live use was rejected, so the
    /// operator has somewhere to start reading rather than only being told
    /// something is unverified.
    /// </summary>
    public const string ProtocolDoc = "docs/asiair/sequencer-protocol.md";

    /// <summary><c>scope_abort_slew</c> — halt a mount slew. Confirmed against the real firmware.</summary>
    public const string ScopeAbortSlew = "scope_abort_slew";

    /// <summary>
    /// <c>scope_set_track_state</c> — only <c>true</c> is confirmed;
    /// <c>false</c>, the disable, has never been sent by any client
    /// (<see cref="UnverifiedOperation"/>, <c>Mount.SetTracking</c>).
    /// </summary>
    public const string ScopeSetTrackState = "scope_set_track_state";

    /// <summary>
    /// <c>stop_exposure</c> — end the running exposure and keep what has been
    /// captured.
    /// </summary>
    public const string StopExposure = "stop_exposure";

    /// <summary>
    /// <c>get_lock_position</c> — read the guider's current star position and
    /// whether a star is selected. Inferred from the guider's PHD2 lineage.
    /// </summary>
    public const string GetLockPosition = "get_lock_position";

    /// <summary>
    /// <c>guide</c> — start guiding: find a star, calibrate, then expose and
    /// correct. Inferred from the guider's PHD2 lineage; the AsiAir's firmware
    /// has never been observed accepting this spelling
    /// (<see cref="UnverifiedOperation"/>, <c>Guiding.Start</c>).
    /// </summary>
    public const string Guide = "guide";

    /// <summary>
    /// <c>stop_capture</c> — stop guiding. Unverified: nothing observable
    /// distinguishes stopping guiding from never having started it.
    /// </summary>
    public const string StopCapture = "stop_capture";

    /// <summary>
    /// <c>dither</c> — offset the guide star by a relative amount and resume
    /// guiding. Inferred from the guider's PHD2 lineage
    /// (<see cref="UnverifiedOperation"/>, <c>Guiding.Dither</c>).
    /// </summary>
    public const string Dither = "dither";

    /// <summary>
    /// Every operation still awaiting device confirmation, as data rather than
    /// a bullet in a document — so a screen, a log line or a test can name them
    /// without re-typing the list. The full argument is per-operation and lives
    /// in <c>docs/asiair/sequencer-protocol.md</c>; <see cref="UnverifiedOperation"/>
    /// carries the gist.
    /// </summary>
    /// <remarks>
    /// Only the tracking-ON half of <c>scope_set_track_state</c> is confirmed;
    /// the verb stays here because <c>scope_set_track_state</c> with
    /// <c>tracking: false</c> has never been sent.
    /// </remarks>
    public static readonly IReadOnlyList<UnverifiedOperation> Unverified =
    [
        new UnverifiedOperation(
            "Mount.SetTracking", ScopeSetTrackState,
            "only the tracking-ON call is confirmed; nothing has ever sent [false]"),
        new UnverifiedOperation(
            "Guiding.Start", Guide,
            "PHD2 lineage; the settle params are PHD2's shape and the settle detection is a stand-in for the GuideStep IsSettle rule the doc recommends"),
        new UnverifiedOperation(
            "Guiding.Stop", StopCapture,
            "PHD2 lineage; nothing observable confirms guiding actually stopped"),
        new UnverifiedOperation(
            "Guiding.Dither", Dither,
            "PHD2 lineage; the settle wait is a fixed window, not the IsDither/IsSettle burst"),
    ];

    /// <summary>
    /// The failure for a verb nothing has verified against this firmware — the
    /// remediation names the verb, says how confident we are, and cites the
    /// document that covers the alternative spellings. <paramref name="what"/>
    /// is the sentence-fragment shape the callers already use ("set the
    /// tracking state").
    /// </summary>
    public static System.InvalidOperationException UnverifiedVerbFailed(
        string verb, string what, System.Exception cause) =>
        new(
            $"The AsiAir did not accept '{verb}' while trying to {what}. This verb has never " +
            "been verified against a real AsiAir — it was inferred from the guider's PHD2 lineage — so the most likely explanation is " +
            "that this firmware spells it differently, not that your rig is faulty. See " +
            $"{ProtocolDoc} for the alternative spellings to try. The device said: {cause.Message}",
            cause);
}

/// <summary>One <see cref="AsiAirSequencerVerbs.Unverified"/> entry as data.</summary>
/// <param name="OperationId">The stable identifier of the operation the row stands for.</param>
/// <param name="Verb">The exact JSON-RPC <c>method</c> sent.</param>
/// <param name="Basis">One clause on why we are not sure it is right; the full argument lives in <c>docs/asiair/sequencer-protocol.md</c>.</param>
public sealed record UnverifiedOperation(string OperationId, string Verb, string Basis);
