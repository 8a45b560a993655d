/*
 * Adds a nullable text column LastAutofocusAt to ProjectTelescopeAssignments when applied and
 * drops it on rollback, so Down undoes Up.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(IxvoRiaDbContext))]
[Migration("20260827232347_AddProjectAutofocusCadence")]
public partial class AddProjectAutofocusCadence : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing assignment rows get null instead of needing a default value.
        migrationBuilder.AddColumn<string>(
            name: "LastAutofocusAt",
            table: "ProjectTelescopeAssignments",
            type: "TEXT",
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Any values stored in the column are lost on rollback.
        migrationBuilder.DropColumn(
            name: "LastAutofocusAt",
            table: "ProjectTelescopeAssignments");
    }
}
