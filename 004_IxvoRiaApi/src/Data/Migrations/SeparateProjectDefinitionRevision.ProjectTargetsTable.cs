/*
 * Adds a required integer DefinitionRevision column to the ProjectTargets table on upgrade, and
 * removes it on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(IxvoRiaDbContext))]
    [Migration("20260902095109_SeparateProjectDefinitionRevision")]
    public partial class SeparateProjectDefinitionRevision : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so existing rows need a value; the default of 0 gives
            // every pre-existing target revision 0.
            migrationBuilder.AddColumn<int>(
                name: "DefinitionRevision",
                table: "ProjectTargets",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up exactly; any revision values stored since the upgrade are lost.
            migrationBuilder.DropColumn(
                name: "DefinitionRevision",
                table: "ProjectTargets");
        }
    }
}
