/*
 * Carries commands from people to a paused run, and evaluation answers back to them. Writes are
 * accepted only while the session is parked, and one reader drains them in order. An evaluate
 * request waits on a completion source, keyed by a fresh id, until Answer, a timeout or Dispose
 * settles it.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace IxvoRia.Api.Services.Sequencing.Debugging;

public sealed class SequenceDebugSession : IDisposable
	{
	/// <summary>
	/// Unbounded, so TryWrite fails only once Dispose has completed the writer; many posters, one
	/// reader.
	/// </summary>
	private readonly Channel<DebugCommand> _commands = Channel.CreateUnbounded<DebugCommand>(
		new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });

	/// <summary>
	/// Evaluations awaiting an answer, keyed by the id sent in the command; an answer whose id is
	/// unknown or already removed is dropped.
	/// </summary>
	private readonly ConcurrentDictionary<string, TaskCompletionSource<DebugEvaluation>> _pending = new();

	private volatile bool _disposed;

	public SequenceDebugSession(Guid instanceId)
		{
		InstanceId = instanceId;
		}

	public Guid InstanceId { get; }

	public bool IsParked { get; private set; }

	public int? Line { get; private set; }

	public Guid? ItemId { get; private set; }

	public IReadOnlyList<DebugFrame> Frames { get; private set; } = Array.Empty<DebugFrame>();

	/// <summary>
	/// Marks the session as parked at a debug window.
	/// </summary>
	public void EnterPark(Guid itemId, int line, IReadOnlyList<DebugFrame> frames)
		{
		ItemId = itemId;
		Line = line;
		Frames = frames;
		IsParked = true;
		}

	public void LeavePark()
		{
		IsParked = false;
		Line = null;
		Frames = Array.Empty<DebugFrame>();
		}

	/// <summary>
	/// The next command posted to the session.
	/// </summary>
	public async ValueTask<DebugCommand> NextCommandAsync(CancellationToken ct)
		{
		return await _commands.Reader.ReadAsync(ct);
		}

	public void Answer(DebugEvaluation evaluation)
		{
		if (_pending.TryRemove(evaluation.Id, out var waiter))
			waiter.TrySetResult(evaluation);
		}

	/// <summary>
	/// A command typed by a person. False when nobody is at a pause; the
	/// command is refused rather than queued for the run ahead.
	/// </summary>
	public bool Post(DebugCommand command)
		{
		if (_disposed || !IsParked)
			return false;
		return _commands.Writer.TryWrite(command);
		}

	public async Task<DebugEvaluation> EvaluateAsync(string expression, TimeSpan timeout, CancellationToken ct)
		{
		var id = Guid.NewGuid().ToString("N");
		// Continuations run asynchronously, so the thread calling Answer or the timeout callback
		// does not run the awaiting caller's code inline.
		var waiter = new TaskCompletionSource<DebugEvaluation>(TaskCreationOptions.RunContinuationsAsynchronously);
		_pending[id] = waiter;

		if (!Post(new DebugCommand(DebugCommandKind.Evaluate, null, expression, id)))
			{
			_pending.TryRemove(id, out _);
			return new DebugEvaluation(id, null, "The script is not paused.");
			}

		using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
		deadline.CancelAfter(timeout);
		// A timeout or caller cancellation settles the waiter with an error result instead of
		// throwing; whichever comes first wins, since TrySetResult ignores later results.
		await using var registration = deadline.Token.Register(() =>
			waiter.TrySetResult(new DebugEvaluation(id, null, "The script did not answer in time.")));

		return await waiter.Task;
		}

	public void Dispose()
		{
		_disposed = true;
		_commands.Writer.TryComplete();
		// Gives every outstanding evaluation a result, so no caller waits after the run ends.
		foreach (var (id, waiter) in _pending)
			waiter.TrySetResult(new DebugEvaluation(id, null, "The run ended."));
		_pending.Clear();
		IsParked = false;
		}
	}
