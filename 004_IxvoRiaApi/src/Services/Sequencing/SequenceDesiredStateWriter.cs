namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// Persists a means-set instance's new desired state (SPEC-SEQUENCER.md state graph — edges
/// 12→4 'resume' and 5→6 'restore dark' write 'Normal'; every pause source writes 'Paused').
/// The transition is exactly the <see cref="SequencingStore.TransitionDesiredStateAsync"/>
/// primitive SequenceHost itself uses at launch — the seam exists for one reason only: under the
/// inline (test) launch path, the writer runs its own registry Task that awaits its own completion
/// FROM INSIDE the parent's completion await, which deadlocks (the store's exclusive gate is
/// non-reentrant AND the child's own post-await finish needs it). Inline callers inject a
/// same-task no-op; the production default writes back directly.
/// </summary>
public delegate Task SequenceDesiredStateWriter(Guid instanceId, string desiredState, CancellationToken ct);
