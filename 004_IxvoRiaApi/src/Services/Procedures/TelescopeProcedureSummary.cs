using IxvoRia.Api.Models.Procedures;

namespace IxvoRia.Api.Services.Procedures;

/// <summary>
/// The short summary shown in the telescope list: what a saved procedure does, in one line. It is derived
/// from the resolved procedure rather than stored beside it, so that it is always the sequence that will
/// actually run.
/// </summary>
public static class TelescopeProcedureSummary
{
    /// <summary>
    /// The arrow separator is placed between parts only, never leading or trailing.
    /// </summary>
    private const string Then = " → ";

    /// <summary>Shown instead of a summary when the stored procedure cannot be read at all.</summary>
    public const string Unreadable = "This telescope's procedure cannot be read.";

    /// <summary>
    /// One line naming what <paramref name="resolved"/> does, in the order it does it. A custom
    /// procedure is named by its sequence rather than spelled out, because a sequence's steps live in
    /// the sequence and may change without this procedure being saved; a standard procedure's sequence
    /// is the operation's own courtesy operations around one step, so it is spelled out.
    /// </summary>
    public static string? Describe(ResolvedTelescopeProcedure resolved)
    {
        // A null procedure is a caller error rather than an unreadable one; the unreadable case
        // uses the Unreadable text instead.
        ArgumentNullException.ThrowIfNull(resolved);

        // A custom sequence is summarised by name alone; an empty or null name still yields
        // "Custom sequence" rather than nothing.
        if (resolved.Mode == TelescopeProcedureMode.CustomSequence)
        {
            var name = resolved.SequenceName;
            return string.IsNullOrEmpty(name) ? "Custom sequence" : $"Custom sequence '{name}'";
        }

        // Order matches execution: courtesy prelude, then the saved entries, then the epilogue.
        // For a stand-down with entry Park and warming on this reads "Stop guiding → Tracking off
        // → Park → Warm the camera".
        string[] parts = [
            .. TelescopeProcedureSteps.Prelude(resolved.Event).Select(operation => operation.Description),
            .. resolved.Steps.Select(TelescopeProcedureSteps.LabelOf),
            .. TelescopeProcedureSteps.Epilogue(resolved.Event, resolved.WarmsAfterwards).Select(operation => operation.Description),
        ];
        // Null, not an empty string, when there is nothing to name, as with a get-ready procedure
        // with no entries.
        return parts.Length == 0 ? null : string.Join(Then, parts);
    }
}
