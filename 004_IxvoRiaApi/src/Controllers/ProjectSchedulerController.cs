/*
 * Serves a GET that returns the read service's scheduler status as JSON, behind the projects
 * feature gate filter.
 */
using IxvoRia.Api.Middleware;
using IxvoRia.Api.Services.Projects;
using Microsoft.AspNetCore.Mvc;

namespace IxvoRia.Api.Controllers;

[ApiController]
[Route("api/project-scheduler")]
[ServiceFilter(typeof(ProjectsFeatureGate))]
public sealed class ProjectSchedulerController(ProjectStatusReadService reads) : ControllerBase
{
    [HttpGet]
    public IActionResult Get() => Ok(reads.Scheduler());
}
