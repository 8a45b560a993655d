using IxvoRia.Api.Models.Procedures;

namespace IxvoRia.Api.Services.Procedures;

/// <summary>
/// Refusals about a candidate procedure's step list, found before the list is saved rather
/// than when it runs.
/// </summary>
public static class TelescopeProcedureRules
{
    /// <summary>
    /// Every reason <paramref name="steps"/> cannot be filed under <paramref name="event"/>,
    /// in the order they are found.
    /// </summary>
    /// <remarks>
    /// This checks the list only: it does not look at the site, the barriers or the weather.
    /// A list that passes here is one the operator can intend, not one that will run.
    /// </remarks>
    public static IReadOnlyList<TelescopeProcedureProblem> Validate(
        TelescopeProcedureEvent @event,
        IReadOnlyList<string> steps)
    {
        ArgumentNullException.ThrowIfNull(steps);

        var problems = new List<TelescopeProcedureProblem>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var reported = new HashSet<string>(StringComparer.Ordinal);
        var dispositions = new List<TelescopeProcedureStep>();
        var eventName = @event.DisplayName();

        foreach (var entry in steps)
        {
            var reference = TelescopeProcedureStepRef.Parse(entry);

            if (!TelescopeProcedureSteps.TryGet(entry, out var step)
                || step.Parameter is null && reference.Argument is not null)
            {
                problems.Add(new TelescopeProcedureProblem(
                    "UnknownStep",
                    string.IsNullOrWhiteSpace(entry)
                        ? "A step in the list has no id."
                        : $"'{entry}' is not a procedure step this version of IxvoRia knows.",
                    entry));

                continue;
            }

            // Duplicates are keyed on the step id, so the same step with two different arguments
            // is still a repeat.
            if (!seen.Add(step.Id))
            {
                // Reported once, however often the step repeats.
                if (reported.Add(step.Id))
                {
                    problems.Add(new TelescopeProcedureProblem(
                        "DuplicateStep",
                        $"'{step.Label}' is listed more than once; a step runs once.",
                        step.Id));
                }

                continue;
            }

            // Unknown, repeated and wrong-event entries stop here, so they are neither checked for
            // arguments nor counted as a disposition.
            if (!step.Events.Contains(@event))
            {
                problems.Add(new TelescopeProcedureProblem(
                    "StepNotForEvent",
                    $"'{step.Label}' is not a {eventName} step.",
                    step.Id));

                continue;
            }

            // A missing argument is reported but the step still counts toward the disposition
            // check below.
            if (step.Parameter is not null && string.IsNullOrWhiteSpace(reference.Argument))
            {
                problems.Add(new TelescopeProcedureProblem(
                    "StepArgumentRequired",
                    step.Parameter == "Filter"
                        ? $"'{step.Label}' has no filter chosen: choose one."
                        : $"'{step.Label}' is missing what it needs to be told.",
                    step.Id));
            }

            if (step.Group == "MountDisposition")
            {
                dispositions.Add(step);
            }
        }

        // Ordering is checked separately, against the whole list.
        for (var index = 0; index < steps.Count; index++)
        {
            if (!TelescopeProcedureSteps.TryGet(steps[index], out var step) || step.After is null)
            {
                continue;
            }

            foreach (var predecessor in step.After)
            {
                // IndexOf compares parsed ids, so "filter:R" matches a predecessor named by its
                // bare id; only the first occurrence counts.
                var found = IndexOf(steps, predecessor);

                // Only a predecessor listed after this step is a fault; an absent one (-1) or an
                // earlier one passes, so After requires order, not presence.
                if (found <= index || !TelescopeProcedureSteps.TryGet(predecessor, out var earlier))
                {
                    continue;
                }

                problems.Add(new TelescopeProcedureProblem(
                    "StepOrder",
                    $"'{step.Label}' must come after '{earlier.Label}': move it below.",
                    step.Id));
            }
        }

        var forEvent = TelescopeProcedureSteps.For(@event)
            .Where(step => step.Group == "MountDisposition")
            .ToArray();

        // Events offering no mount-disposition step return here, skipping the required-disposition
        // check.
        if (forEvent.Length == 0)
        {
            // Nothing else to ask for: a procedure for an event with no disposition choice
            // would otherwise always be refused.
            return problems;
        }

        // Exactly one disposition is allowed when the event offers any: zero and two or more are
        // each one list-wide problem with a null Step.
        if (dispositions.Count == 0)
        {
            problems.Add(new TelescopeProcedureProblem(
                "MountDispositionRequired",
                $"{eventName} must say where the mount is left: add one of {JoinLabels(forEvent, "or")}.",
                null));
        }
        else if (dispositions.Count > 1)
        {
            problems.Add(new TelescopeProcedureProblem(
                "MountDispositionConflict",
                $"{eventName} can leave the mount in only one way, but " +
                $"{JoinLabels(dispositions, "and")} are listed together; keep one.",
                null));
        }

        return problems;
    }

    /// <summary>
    /// <c>-1</c> when the step is not in the list.
    /// </summary>
    private static int IndexOf(IReadOnlyList<string> steps, string id)
    {
        for (var index = 0; index < steps.Count; index++)
        {
            if (string.Equals(TelescopeProcedureStepRef.Parse(steps[index]).Id, id, StringComparison.Ordinal))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>Joins labels the way a person lists things: "park or find home".</summary>
    private static string JoinLabels(IReadOnlyList<TelescopeProcedureStep> steps, string conjunction)
    {
        // With three labels this yields "'A', 'B' or 'C'"; there is no comma before the
        // conjunction.
        var labels = steps.Select(step => $"'{step.Label}'").ToArray();

        if (labels.Length == 1)
        {
            return labels[0];
        }

        return $"{string.Join(", ", labels[..^1])} {conjunction} {labels[^1]}";
    }
}
