namespace IxvoRia.Api.Services.Projects;

public sealed partial class ProjectStatusReadService
{
}
