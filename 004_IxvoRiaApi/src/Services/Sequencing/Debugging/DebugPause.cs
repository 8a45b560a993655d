using IxvoRia.Api.Services.Sequencing.Scripting;

namespace IxvoRia.Api.Services.Sequencing.Debugging;

/// <summary>
/// The state of a debug window.
/// </summary>
public sealed record DebugPause(
	DebugPauseKind Kind,
	Guid ItemId,
	DebugPauseReason Reason,
	int Seq,
	DateTimeOffset At,
	int? Line = null,
	string? ItemName = null,
	int? Attempt = null);
