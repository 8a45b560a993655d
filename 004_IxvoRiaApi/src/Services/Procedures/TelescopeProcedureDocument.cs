using System.Text.Json;

namespace IxvoRia.Api.Services.Procedures;

/// <summary>
/// Encodes and decodes the <c>StepList</c> of a
/// <see cref="IxvoRia.Api.Models.Procedures.TelescopeProcedure"/>: a list of typed
/// operations the resolver performs, nothing else. It is a JSON document rather than one
/// boolean column per code, or a bitmask, because the list has ordering and both encodings
/// erase it. "Start the tracking before the slew" has to mean something in the database, not
/// in the index order of an enum.
/// </summary>
public static class TelescopeProcedureDocument
{
    /// <summary>The version <see cref="Encode"/> writes and <see cref="Decode"/> accepts.</summary>
    public const int CurrentVersion = 1;

    private const string VersionField = "version";
    private const string StepsField = "steps";

    /// <summary>Serializes <paramref name="steps"/> to the stored JSON document.</summary>
    public static string Encode(IEnumerable<string> steps)
    {
        ArgumentNullException.ThrowIfNull(steps);

        // The array is materialized so a lazy sequence is enumerated once, and the anonymous
        // type's member order fixes the field order: {"version":1,"steps":[...]}.
        return JsonSerializer.Serialize(new { version = CurrentVersion, steps = steps.ToArray() });
    }

    /// <summary>
    /// The step ids a stored document lists, in listed order.
    /// </summary>
    public static IReadOnlyList<string> Decode(string json)
    {
        // Null, empty and whitespace-only input all fail here before the parser sees them.
        if (string.IsNullOrWhiteSpace(json))
        {
            Fail("A procedure's step list is empty where a JSON document was expected.");
        }

        JsonDocument document;

        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException exception)
        {
            // Parse errors are rethrown as InvalidOperationException so callers catch one
            // exception type for every kind of bad document.
            throw new InvalidOperationException(
                "A procedure's step list is not valid JSON: " + exception.Message,
                exception);
        }

        using (document)
        {
            var root = document.RootElement;

            if (root.ValueKind != JsonValueKind.Object)
            {
                Fail("A procedure's step list must be a JSON object with 'version' and 'steps'.");
            }

            // Unknown fields are refused rather than ignored, so a document written by a later
            // format is not read as if it were this one.
            foreach (var property in root.EnumerateObject())
            {
                if (property.Name is not (VersionField or StepsField))
                {
                    Fail($"A procedure's step list has no field named '{property.Name}'.");
                }
            }

            if (!root.TryGetProperty(VersionField, out var versionElement))
            {
                Fail("A procedure's step list is missing the required field 'version'.");
            }

            // Kept at zero only to satisfy definite assignment; every path that leaves it unread
            // calls Fail, which never returns.
            var version = 0;

            // TryGetInt32 also refuses 1.5 and numbers beyond Int32, so "version": 1.0 or
            // 3000000000 fails here instead of being truncated.
            if (versionElement.ValueKind != JsonValueKind.Number
                || !versionElement.TryGetInt32(out version))
            {
                Fail("A procedure's step list field 'version' must be a whole number.");
            }

            // Only the exact current version is accepted; there is no reading of older versions.
            if (version != CurrentVersion)
            {
                Fail(
                    $"A procedure's step list is version {version}; this build supports " +
                    $"version {CurrentVersion}.");
            }

            if (!root.TryGetProperty(StepsField, out var stepsElement))
            {
                Fail("A procedure's step list is missing the required field 'steps'.");
            }

            if (stepsElement.ValueKind != JsonValueKind.Array)
            {
                Fail("A procedure's step list field 'steps' must be an array of step ids.");
            }

            var steps = new List<string>(stepsElement.GetArrayLength());
            var index = 0;

            foreach (var element in stepsElement.EnumerateArray())
            {
                // A null entry is refused too, which is what makes the null-forgiving GetString
                // below hold.
                if (element.ValueKind != JsonValueKind.String)
                {
                    Fail(
                        "A procedure's step list entry " + (index + 1) + " must be a step id in " +
                        "quotes.");
                }

                steps.Add(element.GetString()!);
                index++;
            }

            return steps;
        }
    }

    /// <summary>
    /// Lets the compiler treat each Fail call as the end of its branch, so later reads of out
    /// values do not warn.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.DoesNotReturn]
    private static void Fail(string message)
    {
        throw new InvalidOperationException(message);
    }
}

/// <summary>
/// One thing a candidate procedure has wrong, and where it is wrong.
/// </summary>
/// <param name="Code">
/// A stable identifier for the rule, so a client can branch on it without reading
/// <paramref name="Message"/>.
/// </param>
/// <param name="Message">What is wrong and what fixes it, written inside a sentence.</param>
/// <param name="Step">The offending step id, or <c>null</c> when the problem is the list as a whole.</param>
public sealed record TelescopeProcedureProblem(string Code, string Message, string? Step);
