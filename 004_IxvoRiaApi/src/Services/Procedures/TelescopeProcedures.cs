/*
 * Describes procedure steps, and encodes a step reference with an optional argument as one
 * "id:argument" string.
 */
using IxvoRia.Api.Models.Procedures;

namespace IxvoRia.Api.Services.Procedures;

public sealed record TelescopeProcedureStep(
    string Id,
    string Label,
    string Description,
    IReadOnlySet<TelescopeProcedureEvent> Events,
    string? Operation,
    Func<TelescopeProcedureStepContext, CancellationToken, Task> ExecuteAsync,
    string? Group = null,
    bool Legacy = false,
    IReadOnlyList<string>? After = null,
    string? Parameter = null);

public readonly record struct TelescopeProcedureStepRef(string Id, string? Argument)
{
    private const char Separator = ':';

    /// <summary>
    /// Splits at the first colon only, so "a:b:c" yields Id "a" and Argument "b:c"; with no colon
    /// the whole entry is the Id.
    /// </summary>
    public static TelescopeProcedureStepRef Parse(string? entry)
    {
        // A null or empty entry gives an empty Id and no argument.
        if (string.IsNullOrEmpty(entry))
        {
            return new TelescopeProcedureStepRef(string.Empty, null);
        }

        var index = entry.IndexOf(Separator);
        return index < 0
            ? new TelescopeProcedureStepRef(entry, null)
            : new TelescopeProcedureStepRef(entry[..index], entry[(index + 1)..]);
    }

    /// <summary>
    /// An empty argument is kept, so "a:" parses and composes back to "a:".
    /// </summary>
    public string Entry => Argument is null ? Id : $"{Id}{Separator}{Argument}";

    public static string Compose(string id, string? argument) => new TelescopeProcedureStepRef(id, argument).Entry;
}
