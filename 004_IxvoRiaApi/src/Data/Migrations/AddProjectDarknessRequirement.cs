/*
 * Adds a required text column for a project's darkness requirement to the ImagingProjects table,
 * and removes it again on rollback.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace IxvoRia.Api.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(IxvoRiaDbContext))]
[Migration("20260904173047_AddProjectDarknessRequirement")]
public partial class AddProjectDarknessRequirement : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Because the column is non-nullable, existing rows need a value, so each one is filled
        // with "AstronomicalTwilight".
        migrationBuilder.AddColumn<string>(
            name: "DarknessRequirement",
            table: "ImagingProjects",
            type: "TEXT",
            maxLength: 30,
            nullable: false,
            defaultValue: "AstronomicalTwilight");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column discards all stored values, so reapplying Up resets every row to the
        // default.
        migrationBuilder.DropColumn(
            name: "DarknessRequirement",
            table: "ImagingProjects");
    }
}
