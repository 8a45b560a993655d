/*
 * Indexes constraint evaluators by their descriptor's type id. Construction rejects an evaluator
 * with no descriptor, a blank type id or display name, or a type id that is already taken.
 * Validate and EvaluateAll resolve type ids through TryGet. EvaluateAll runs each enabled
 * definition's evaluator on its parsed config and folds the results into one verdict, plus the
 * earliest time any result expects its verdict to change.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace IxvoRia.Api.Services.Projects.Constraints;

public sealed class ProjectConstraintRegistry
{
    private readonly Dictionary<string, IProjectConstraintEvaluator> _evaluators =
        new(StringComparer.Ordinal);

    public ProjectConstraintRegistry(
        IEnumerable<IProjectConstraintEvaluator> evaluators)
    {
        foreach (var evaluator in evaluators)
        {
            var descriptor = evaluator.Descriptor
                ?? throw new InvalidOperationException(
                    $"{evaluator.GetType().Name} has no Project constraint descriptor.");
            if (string.IsNullOrWhiteSpace(descriptor.TypeId))
            {
                throw new InvalidOperationException(
                    $"{evaluator.GetType().Name} declares no Project constraint type id.");
            }
            if (string.IsNullOrWhiteSpace(descriptor.DisplayName))
            {
                throw new InvalidOperationException(
                    $"{evaluator.GetType().Name} declares no Project constraint display name.");
            }
            // Type ids compare ordinally, so ids that differ only in case are separate entries.
            if (!_evaluators.TryAdd(descriptor.TypeId, evaluator))
            {
                throw new InvalidOperationException(
                    $"Two Project constraint evaluators claim the type id '{descriptor.TypeId}': " +
                    $"{_evaluators[descriptor.TypeId].GetType().Name} and {evaluator.GetType().Name}. " +
                    "Constraint type ids are stored in Project definitions and must be unique.");
            }
        }

        // Sorted by display name, then by type id, so All and Descriptors list in a stable order
        // whatever the registration order.
        All = _evaluators.Values
            .OrderBy(x => x.Descriptor.DisplayName, StringComparer.Ordinal)
            .ThenBy(x => x.Descriptor.TypeId, StringComparer.Ordinal)
            .ToArray();
        Descriptors = All.Select(x => x.Descriptor).ToArray();
    }

    public IReadOnlyList<IProjectConstraintEvaluator> All { get; }
    public IReadOnlyList<ProjectConstraintDescriptor> Descriptors { get; }

    public bool TryGet(
        string typeId,
        [NotNullWhen(true)] out IProjectConstraintEvaluator? evaluator)
    {
        evaluator = null;
        // A null type id returns false here, because Dictionary lookups throw on a null key.
        return typeId is not null && _evaluators.TryGetValue(typeId, out evaluator);
    }

    public ProjectConstraintDesignResult Validate(
        string typeId,
        JsonElement? config)
    {
        if (!TryGet(typeId, out var evaluator))
        {
            return ProjectConstraintDesignResult.Error(
                "ConstraintTypeUnsupported",
                $"'{typeId}' is not a supported Project constraint type.",
                "typeId");
        }
        return evaluator.Validate(config);
    }

    public ProjectConstraintSetEvaluation EvaluateAll(
        IEnumerable<ProjectConstraintDefinition> constraints,
        ProjectConstraintEvaluationContext context)
    {
        ArgumentNullException.ThrowIfNull(constraints);
        ArgumentNullException.ThrowIfNull(context);

        var results = new List<ProjectConstraintEvaluationResult>();
        // Disabled definitions are skipped. The rest run in SortOrder, with ties broken by Id, and
        // that is also the order of the results.
        foreach (var constraint in constraints
                     .Where(x => x.IsEnabled)
                     .OrderBy(x => x.SortOrder)
                     .ThenBy(x => x.Id))
        {
            if (!TryGet(constraint.TypeId, out var evaluator))
            {
                results.Add(Unknown(
                    constraint,
                    "ConstraintTypeUnsupported",
                    $"'{constraint.TypeId}' is not a supported Project constraint type."));
                continue;
            }

            // An unknown type or an unparsable config yields an Unknown result for that definition
            // instead of stopping the loop.
            if (!ProjectConstraintJson.TryParseObject(
                    constraint.ConfigJson,
                    out var parsed,
                    out var problem))
            {
                results.Add(Unknown(constraint, problem.Code, problem.Message));
                continue;
            }

            // The ids are overwritten so that each result names the definition it came from.
            results.Add(evaluator.Evaluate(context, parsed) with
            {
                ConstraintId = constraint.Id,
                TypeId = constraint.TypeId
            });
        }

        // Unknown outweighs Unsatisfied, which outweighs Satisfied; with no enabled constraints
        // the verdict is Satisfied.
        var verdict = results.Any(x => x.Verdict == ProjectConstraintVerdict.Unknown)
            ? ProjectConstraintVerdict.Unknown
            : results.Any(x => x.Verdict == ProjectConstraintVerdict.Unsatisfied)
                ? ProjectConstraintVerdict.Unsatisfied
                : ProjectConstraintVerdict.Satisfied;
        // A satisfied result contributes the time it next turns unsatisfied, and any other result
        // the time it next turns satisfied. The earliest wins, so 22:00 and 21:00 give 21:00. The
        // cast makes an empty set yield null.
        var next = results
            .Select(x => x.Verdict == ProjectConstraintVerdict.Satisfied
                ? x.NextUnsatisfiedAt
                : x.NextSatisfiedAt)
            .Where(x => x.HasValue)
            .Select(x => x!.Value)
            .OrderBy(x => x)
            .Cast<DateTimeOffset?>()
            .FirstOrDefault();
        return new ProjectConstraintSetEvaluation(
            verdict,
            results,
            next);
    }

    /// <summary>
    /// Builds an Unknown-verdict result with empty facts, passing the message as the summary and
    /// the problem code as the last argument.
    /// </summary>
    private static ProjectConstraintEvaluationResult Unknown(
        ProjectConstraintDefinition constraint,
        string code,
        string summary) =>
        new(
            constraint.Id,
            constraint.TypeId,
            ProjectConstraintVerdict.Unknown,
            ProjectConstraintJson.EmptyFacts,
            summary,
            null,
            null,
            code);
}
