/*
 * Adds two nullable TEXT columns, ProjectReadyAt to Telescopes and OnlineSince to
 * TelescopeControllers, and Down removes both again when the migration is rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace IxvoRia.Api.Data.Migrations;

[DbContext(typeof(IxvoRiaDbContext))]
[Migration("20260831140207_AddProjectTelescopeAuthorization")]
public partial class AddProjectTelescopeAuthorization : Migration
{
    /// <summary>
    /// Both columns allow null, so existing rows stay valid without a default value.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<string>(
            name: "ProjectReadyAt",
            table: "Telescopes",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "OnlineSince",
            table: "TelescopeControllers",
            type: "TEXT",
            nullable: true);
    }

    /// <summary>
    /// Dropping the columns discards any values already stored in them.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "ProjectReadyAt",
            table: "Telescopes");

        migrationBuilder.DropColumn(
            name: "OnlineSince",
            table: "TelescopeControllers");
    }
}
