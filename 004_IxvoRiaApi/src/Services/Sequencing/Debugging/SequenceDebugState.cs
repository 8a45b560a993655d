using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxvoRia.Api.Services.Sequencing.Debugging;

/// <summary>
/// What is written to SequenceInstance.DebugState. Two kinds of break
/// condition are tracked: breaks on items and breaks inside scripts.
/// </summary>
public sealed record SequenceDebugState
	{
	public const int CurrentVersion = 1;

	[JsonPropertyName("v")]
	public int Version { get; init; } = CurrentVersion;

	public IReadOnlyList<Guid> ItemBreakpoints { get; init; } = Array.Empty<Guid>();

	public bool Muted { get; init; }

	public IReadOnlyDictionary<string, ScriptBreakpointSet> ScriptBreakpoints { get; init; } =
		new Dictionary<string, ScriptBreakpointSet>();

	/// <summary>
	/// How the last pause was ended.
	/// </summary>
	public DebugResume? Resume { get; init; }

	public DebugPause? Paused { get; init; }

	/// <summary>
	/// A counter rather than a boolean, so that one pause can be told from
	/// another.
	/// </summary>
	public int PauseSeq { get; init; }

	public static readonly SequenceDebugState Empty = new();

	internal static readonly JsonSerializerOptions Options = new(SequenceValueTypeRegistry.JsonOptions);

	public static SequenceDebugState Parse(string? json)
		{
		if (string.IsNullOrWhiteSpace(json))
			return Empty;
		try
			{
			var state = JsonSerializer.Deserialize<SequenceDebugState>(json, Options);
			// Stored state from another version is dropped rather than read with the wrong shape.
			return state is null || state.Version != CurrentVersion ? Empty : state;
			}
		catch (JsonException)
			{
			// Unreadable stored JSON resets debugging instead of failing the run.
			return Empty;
			}
		}

	public string Serialize() => JsonSerializer.Serialize(this, Options);

	/// <summary>
	/// Muting keeps the breakpoints stored but stops item pauses.
	/// </summary>
	public bool BreaksAt(Guid itemId) => !Muted && ItemBreakpoints.Contains(itemId);

	/// <summary>
	/// The pause and the counter are bumped together, so the stored pause always carries the
	/// current PauseSeq; from 3 both become 4.
	/// </summary>
	public SequenceDebugState WithPause(DebugPause pause) =>
		this with
		{
		Paused = pause with { Seq = PauseSeq + 1 },
		PauseSeq = PauseSeq + 1,
		Resume = null,
		};

	/// <summary>
	/// PauseSeq is kept, so the next pause still gets a new number.
	/// </summary>
	public SequenceDebugState Resumed(DebugResume resume) => this with { Paused = null, Resume = resume };

	/// <summary>
	/// Clears a script pause; an item pause is left alone.
	/// </summary>
	public SequenceDebugState WithoutStaleScriptPause()
		{
		if (Paused?.Kind != DebugPauseKind.Script)
			return this;
		return this with { Paused = null };
		}
	}
