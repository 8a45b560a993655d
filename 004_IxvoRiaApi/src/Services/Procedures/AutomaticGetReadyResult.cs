/*
 * Reports how an automatic get-ready ended; project work may start only on a NotNeeded or
 * AuthorizedAnyway outcome.
 */
namespace IxvoRia.Api.Services.Procedures;

public sealed record AutomaticGetReadyResult(
    AutomaticGetReadyOutcome Outcome,
    Guid? SequenceInstanceId = null,
    string? Message = null)
{
    public bool MayStartProjectWork =>
        Outcome is AutomaticGetReadyOutcome.NotNeeded
            or AutomaticGetReadyOutcome.AuthorizedAnyway;
}
