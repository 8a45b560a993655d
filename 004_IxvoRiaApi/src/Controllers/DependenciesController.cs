/*
 * Serves two read-only status endpoints under api/dependencies. One returns the tool provisioner's
 * status and the other the Gaia star-catalog provisioner's status, each passed straight into a 200
 * response.
 */
using IxvoRia.Api.Services.Provisioning;
using Microsoft.AspNetCore.Mvc;

namespace IxvoRia.Api.Controllers;

[ApiController]
[Route("api/dependencies")]
public class DependenciesController : ControllerBase
{
    private readonly ToolProvisioner _provisioner;
    private readonly GaiaCatalogProvisioner _gaiaCatalog;

    public DependenciesController(ToolProvisioner provisioner, GaiaCatalogProvisioner gaiaCatalog)
    {
        _provisioner = provisioner;
        _gaiaCatalog = gaiaCatalog;
    }

    [HttpGet("status")]
    public IActionResult GetStatus()
    {
        return Ok(_provisioner.GetStatus());
    }

    [HttpGet("star-catalog")]
    public IActionResult GetStarCatalog()
    {
        return Ok(_gaiaCatalog.GetStatus());
    }
}
