namespace IxvoRia.Api.Services.Sequencing;

public enum SequenceRunOutcome
{
    /// <summary>
    /// Succeeded, Failed and Canceled are final states; only Paused leaves a revision that can be
    /// resumed.
    /// </summary>
    Succeeded,
    Failed,
    Canceled,

    /// <summary>
    /// Paused at a natural boundary (between actions) — resting in the Paused state with an
    /// instance revision, and a later resume picks up from where it stopped:
    /// <c>await host.ResumeFromPauseAsync(outcome.Revision!.Value)</c>. Returned by every pause
    /// entry point — general pause, nighttime/weather safety, pause-on-error (SPEC-SEQUENCER.md § 5,
    /// "three pause sources, one pathway"). A NAMED handler (error path for now, which still runs one
    /// level deeper — a watcher sets its handler apart on its own, not via host) runs inside the
    /// pause, so the resume point is "the last action that COMPLETED" — step 8 of § 4 — rather than
    /// where the failure surfaced.
    /// </summary>
    Paused,
    /// <summary>
    /// Means the revision never existed, unlike AlreadyFinished, where it exists but someone else
    /// already wrote the final state.
    /// </summary>
    NotFound,
    /// <summary>
    /// The instance is already terminal — a second attempt to end/abort it that lost the race to
    /// whoever did win: an explicit abort arriving while the run is already failing (that failing
    /// drive loop wrote "Failed" first), or a late end to an instance the abandon sweep / stop-drain
    /// already finalized. The winner wrote the final state; this call wrote nothing and is not an
    /// error — the caller can still inspect the instance's final state (SPEC-SEQUENCER.md's
    /// conditional final write). Distinct from <see cref="NotFound"/>, which means the revision
    /// never existed.
    /// </summary>
    AlreadyFinished,
}
