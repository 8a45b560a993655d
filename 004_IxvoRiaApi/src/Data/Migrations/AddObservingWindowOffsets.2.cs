using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace IxvoRia.Api.Data.Migrations;

/// <summary>
/// Adds the per-target sunrise/sunset offsets.
/// </summary>
[DbContext(typeof(IxvoRiaDbContext))]
[Migration("20261001175425_AddObservingWindowOffsets")]
public partial class AddObservingWindowOffsets : Microsoft.EntityFrameworkCore.Migrations.Migration
{
}
