/*
 * Reverses the mosaic schema change by removing the foreign keys from three project tables to the
 * mosaic panel table, dropping that table, then removing the panel indexes and columns from those
 * tables and the mosaic and target-mode columns from ImagingProjects. EF Core runs Down when this
 * migration is rolled back, executing the steps in the order written, so each object is removed
 * after the objects that depend on it.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddProjectMosaics : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The three foreign keys must go first, because ProjectMosaicPanels cannot be dropped
            // while rows in other tables may still reference it through these constraints.
            migrationBuilder.DropForeignKey(
                name: "FK_ProjectCaptureIntents_ProjectMosaicPanels_MosaicPanelId",
                table: "ProjectCaptureIntents");

            migrationBuilder.DropForeignKey(
                name: "FK_ProjectExecutions_ProjectMosaicPanels_MosaicPanelId",
                table: "ProjectExecutions");

            migrationBuilder.DropForeignKey(
                name: "FK_ProjectFrameAssessments_ProjectMosaicPanels_MosaicPanelId",
                table: "ProjectFrameAssessments");

            // Dropping the table discards every stored mosaic panel row.
            migrationBuilder.DropTable(
                name: "ProjectMosaicPanels");

            // These indexes cover the MosaicPanelId columns removed below, so they are dropped
            // before those columns.
            migrationBuilder.DropIndex(
                name: "IX_ProjectFrameAssessments_MosaicPanelId",
                table: "ProjectFrameAssessments");

            migrationBuilder.DropIndex(
                name: "IX_ProjectExecutions_MosaicPanelId",
                table: "ProjectExecutions");

            migrationBuilder.DropIndex(
                name: "IX_ProjectCaptureIntents_MosaicPanelId",
                table: "ProjectCaptureIntents");

            // Removing these columns discards each row's panel link.
            migrationBuilder.DropColumn(
                name: "MosaicPanelId",
                table: "ProjectFrameAssessments");

            migrationBuilder.DropColumn(
                name: "MosaicPanelId",
                table: "ProjectExecutions");

            migrationBuilder.DropColumn(
                name: "MosaicPanelId",
                table: "ProjectCaptureIntents");

            // The remaining drops strip the mosaic settings and the target mode from
            // ImagingProjects, and any values stored in those columns are lost.
            migrationBuilder.DropColumn(
                name: "MosaicColumns",
                table: "ImagingProjects");

            migrationBuilder.DropColumn(
                name: "MosaicOverlapPercent",
                table: "ImagingProjects");

            migrationBuilder.DropColumn(
                name: "MosaicPlanMode",
                table: "ImagingProjects");

            migrationBuilder.DropColumn(
                name: "MosaicReferenceHeightDegrees",
                table: "ImagingProjects");

            migrationBuilder.DropColumn(
                name: "MosaicReferenceRotationDegrees",
                table: "ImagingProjects");

            migrationBuilder.DropColumn(
                name: "MosaicReferenceTelescopeId",
                table: "ImagingProjects");

            migrationBuilder.DropColumn(
                name: "MosaicReferenceWidthDegrees",
                table: "ImagingProjects");

            migrationBuilder.DropColumn(
                name: "MosaicRows",
                table: "ImagingProjects");

            migrationBuilder.DropColumn(
                name: "TargetMode",
                table: "ImagingProjects");
        }
    }
}
