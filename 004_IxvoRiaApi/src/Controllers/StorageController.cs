/*
 * Exposes storage device listing and storage migration over HTTP, handing all the work to
 * StorageMigrationService. The list and start endpoints check the runtime platform flags first,
 * while the status endpoint answers on any platform. Starting returns 202 as soon as
 * StartMigration returns, and callers read progress from the status endpoint.
 */
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Services;
using Microsoft.AspNetCore.Mvc;

namespace IxvoRia.Api.Controllers;

[ApiController]
[Route("api/storage")]
public class StorageController : ControllerBase
{
    private readonly StorageMigrationService _migration;
    private readonly ILogger<StorageController> _logger;

    public StorageController(StorageMigrationService migrationService, ILogger<StorageController> logger)
    {
        _migration = migrationService;
        _logger = logger;
    }

    [HttpGet("devices")]
    public async Task<IActionResult> ListDevices()
    {
        // When neither platform flag is set, the endpoint answers 404 instead of calling the
        // service.
        if (!RuntimeEnvironment.IsRaspberryPi && !RuntimeEnvironment.IsDesktop)
            return NotFound(new { error = "Storage device selection is not available on this platform." });

        var devices = await _migration.ListDevicesAsync();
        return Ok(devices);
    }

    [HttpPost("migrate")]
    public IActionResult StartMigration([FromBody] StorageMigrateRequest request)
    {
        if (!RuntimeEnvironment.IsRaspberryPi && !RuntimeEnvironment.IsDesktop)
            return NotFound(new { error = "Storage migration is not available on this platform." });

        _logger.LogInformation(
            "Starting storage migration to {Device} (copyData={Copy})",
            request.DevicePath, request.CopyData);

        try
        {
            _migration.StartMigration(request.DevicePath, request.CopyData);
            return Accepted(new { error = "Migration started." });
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException becomes a 409 carrying its message; any other
            // exception from StartMigration propagates.
            return Conflict(new { error = ex.Message });
        }
    }

    /// <summary>
    /// No platform check here, so status is returned on every platform.
    /// </summary>
    [HttpGet("migrate/status")]
    public IActionResult GetMigrationStatus() => Ok(_migration.GetStatus());
}
