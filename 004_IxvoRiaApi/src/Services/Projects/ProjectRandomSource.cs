/*
 * Returns doubles in the range [0, 1) from the process-wide shared Random instance.
 */
namespace IxvoRia.Api.Services.Projects;

internal sealed class ProjectRandomSource : IProjectRandomSource
{
    public double NextUnit() => Random.Shared.NextDouble();
}
