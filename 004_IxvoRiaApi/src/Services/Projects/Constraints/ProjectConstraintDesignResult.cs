/*
 * Holds the outcome of validating a constraint config. An empty Errors list means the config is
 * valid; otherwise each issue gives a code, a message and an optional field path.
 */
namespace IxvoRia.Api.Services.Projects.Constraints;

public sealed record ProjectConstraintDesignIssue(
    string Code,
    string Message,
    string? Field = null);

public sealed record ProjectConstraintDesignResult(
    IReadOnlyList<ProjectConstraintDesignIssue> Errors)
{
    /// <summary>
    /// A single shared instance with no issues.
    /// </summary>
    public static ProjectConstraintDesignResult Ok { get; } =
        new(Array.Empty<ProjectConstraintDesignIssue>());

    public static ProjectConstraintDesignResult Error(
        string code,
        string message,
        string? field = null) =>
        new([new ProjectConstraintDesignIssue(code, message, field)]);
}
