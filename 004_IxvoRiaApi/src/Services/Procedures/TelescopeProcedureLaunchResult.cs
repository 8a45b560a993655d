namespace IxvoRia.Api.Services.Procedures;

/// <summary>
/// Whether a procedure's sequence was handed to the executor.
/// </summary>
/// <param name="Started">
/// <see langword="true"/> when the executor accepted the sequence. The executor runs it on
/// its own timeline; nothing here reports how a run ended.
/// </param>
/// <param name="SequenceInstanceId">
/// The executor's id for the run, to read its status and progress. This is not
/// <see cref="IxvoRia.Api.Models.Sequences.SequenceCheckpoint.SequenceInstanceId"/>, which
/// is a recovery row of this application's.
/// </param>
/// <param name="FailureCode">
/// A stable identifier for the reason the sequence was refused, or <see langword="null"/>
/// when <see cref="Started"/> is <see langword="true"/>.
/// </param>
/// <param name="Message">What the operator should be told; <see langword="null"/> when <see cref="Started"/>.</param>
/// <param name="Summary">
/// What the sequence does, one line, for the switcher and the night plan: "Cool to 0 °C,
/// then park."
/// </param>
public sealed record TelescopeProcedureLaunchResult(
    bool Started,
    Guid? SequenceInstanceId,
    string? FailureCode,
    string? Message,
    string? Summary);
