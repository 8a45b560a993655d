/*
 * Swaps four composite indexes on three project child tables between unique and non-unique forms,
 * keeping each index's name and column list. Up drops all four and recreates them without
 * uniqueness, and Down does the reverse. Each name is reused, so every drop must run before the
 * create with the same name, or that create would collide with the existing index.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    /// <inheritdoc />
    public partial class RelaxLegacyProjectChildIndexes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // These four indexes existed as unique indexes; recreate them
            // as non-unique indexes so the database matches the model.
            migrationBuilder.DropIndex(
                name: "IX_ProjectMosaicPanels_ProjectId_PanelIndex",
                table: "ProjectMosaicPanels");

            // Both indexes on ProjectMosaicPanels are dropped, so once recreated a project can
            // hold repeated panel indexes and repeated row and column positions.
            migrationBuilder.DropIndex(
                name: "IX_ProjectMosaicPanels_ProjectId_Row_Column",
                table: "ProjectMosaicPanels");

            migrationBuilder.DropIndex(
                name: "IX_ProjectConstraints_ProjectId_TypeId",
                table: "ProjectConstraints");

            migrationBuilder.DropIndex(
                name: "IX_ProjectChannelGoals_ProjectId_ChannelId",
                table: "ProjectChannelGoals");

            // Same name and columns as the dropped index but with no unique flag, so lookups by
            // ProjectId and PanelIndex stay indexed while duplicate pairs become allowed.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectMosaicPanels_ProjectId_PanelIndex",
                table: "ProjectMosaicPanels",
                columns: new[] { "ProjectId", "PanelIndex" });

            migrationBuilder.CreateIndex(
                name: "IX_ProjectMosaicPanels_ProjectId_Row_Column",
                table: "ProjectMosaicPanels",
                columns: new[] { "ProjectId", "Row", "Column" });

            migrationBuilder.CreateIndex(
                name: "IX_ProjectConstraints_ProjectId_TypeId",
                table: "ProjectConstraints",
                columns: new[] { "ProjectId", "TypeId" });

            // After this runs, several goal rows may share one ProjectId and ChannelId.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectChannelGoals_ProjectId_ChannelId",
                table: "ProjectChannelGoals",
                columns: new[] { "ProjectId", "ChannelId" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The non-unique indexes are dropped first for the same reason as in Up: the unique
            // versions reuse their names.
            migrationBuilder.DropIndex(
                name: "IX_ProjectMosaicPanels_ProjectId_PanelIndex",
                table: "ProjectMosaicPanels");

            migrationBuilder.DropIndex(
                name: "IX_ProjectMosaicPanels_ProjectId_Row_Column",
                table: "ProjectMosaicPanels");

            migrationBuilder.DropIndex(
                name: "IX_ProjectConstraints_ProjectId_TypeId",
                table: "ProjectConstraints");

            migrationBuilder.DropIndex(
                name: "IX_ProjectChannelGoals_ProjectId_ChannelId",
                table: "ProjectChannelGoals");

            // Restoring uniqueness needs the table to have no repeated ProjectId and PanelIndex
            // pairs, so duplicates inserted after Up make this create fail.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectMosaicPanels_ProjectId_PanelIndex",
                table: "ProjectMosaicPanels",
                columns: new[] { "ProjectId", "PanelIndex" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ProjectMosaicPanels_ProjectId_Row_Column",
                table: "ProjectMosaicPanels",
                columns: new[] { "ProjectId", "Row", "Column" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ProjectConstraints_ProjectId_TypeId",
                table: "ProjectConstraints",
                columns: new[] { "ProjectId", "TypeId" },
                unique: true);

            // The same holds here, so two goal rows with one ProjectId and ChannelId stop Down
            // from completing.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectChannelGoals_ProjectId_ChannelId",
                table: "ProjectChannelGoals",
                columns: new[] { "ProjectId", "ChannelId" },
                unique: true);
        }
    }
}
