using System.Text.Json;
using IxvoRia.Api.Services.Sequencing;

namespace IxvoRia.Api.Services.Projects.Constraints;

/// <summary>
/// Outcome of one constraint. Unknown means it could not be evaluated (bad config, no site).
/// </summary>
public enum ProjectConstraintVerdict
{
    Satisfied,
    Unsatisfied,
    Unknown
}

/// <summary>
/// One constraint type: describes, validates and evaluates its JSON config.
/// </summary>
public interface IProjectConstraintEvaluator
{
    ProjectConstraintDescriptor Descriptor { get; }

    ProjectConstraintDesignResult Validate(JsonElement? config);

    ProjectConstraintEvaluationResult Evaluate(ProjectConstraintEvaluationContext context, JsonElement? config);
}

/// <summary>
/// The observing site configured for a telescope, when it has one.
/// </summary>
public interface IRigSiteLocationProvider
{
    Task<SiteLocation?> TryGetSiteAsync(Guid telescopeId, CancellationToken ct = default);
}
