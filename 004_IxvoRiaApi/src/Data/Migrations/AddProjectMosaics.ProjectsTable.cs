using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    /// <summary>
    /// Adds the crash-recoverable mosaic state to projects. MosaicConfig holds the user's plan
    /// — the cells (with grid positions, so gaps are expressible), recipes and attempt
    /// overrides — while the per-cell completed plan names are the crash ledger. Completion is
    /// NEVER derived from counting cells: finishing is an explicit user act. Additive only —
    /// existing project rows are untouched, and null MosaicConfig means "not a mosaic", so no
    /// backfill is needed.
    /// </summary>
    [DbContext(typeof(IxvoRiaDbContext))]
    [Migration("20260901213449_AddProjectMosaics")]
    public partial class AddProjectMosaics : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both columns are nullable with no default, so SQLite can add them without rebuilding
            // the table and existing rows simply read null.
            migrationBuilder.AddColumn<string>(
                name: "CompletedMosaicPlans",
                table: "Projects",
                type: "TEXT",
                nullable: true);

            // Null here is what marks a project as not a mosaic, so rows created before this
            // migration need no backfill.
            migrationBuilder.AddColumn<string>(
                name: "MosaicConfig",
                table: "Projects",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any stored mosaic plans and completed-panel records; the data
            // is not kept elsewhere.
            migrationBuilder.DropColumn(
                name: "CompletedMosaicPlans",
                table: "Projects");

            migrationBuilder.DropColumn(
                name: "MosaicConfig",
                table: "Projects");
        }
    }
}
