/*
 * Up extends ImagingProjects with mosaic settings, creates the ProjectMosaicPanels table under it,
 * and adds an indexed, nullable MosaicPanelId to executions, capture intents and frame
 * assessments. Down undoes these steps: it drops the panel table, then each index before its
 * column, then the project columns. ProjectMosaicPanels must exist before the foreign key to
 * ImagingProjects is declared inside its creation, and each index must go before the column it
 * covers.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    /// <summary>
    /// Mosaic Growth (IxvoRia-Mosaic-Growth-Spec.md §10.2/§10.7/§11.1). Purely
    /// additive: one new project-scoped table, new columns on
    /// <c>ImagingProjects</c>, and a nullable <c>MosaicPanelId</c> on
    /// <c>ProjectCaptureIntents</c>, <c>ProjectExecutions</c> and
    /// <c>ProjectFrameAssessments</c>. Nothing is
    /// backfilled and no existing column changes, so a v0.9.x database upgrades
    /// unchanged and every single-target project behaves exactly as before.
    /// </summary>
    public partial class AddProjectMosaics : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-null columns with a default fill every existing row, so a project already in the
            // table reads MosaicColumns 2 and MosaicRows 1 after upgrade.
            migrationBuilder.AddColumn<int>(
                name: "MosaicColumns",
                table: "ImagingProjects",
                type: "INTEGER",
                nullable: false,
                defaultValue: 2);

            // Existing rows get 15.0 as their overlap percentage; the model declares the same
            // default, so inserts that omit the value also get it.
            migrationBuilder.AddColumn<double>(
                name: "MosaicOverlapPercent",
                table: "ImagingProjects",
                type: "REAL",
                nullable: false,
                defaultValue: 15.0);

            // The 20-character limit covers the default "PanelFirst" (10 characters); any longer
            // plan-mode value would exceed it.
            migrationBuilder.AddColumn<string>(
                name: "MosaicPlanMode",
                table: "ImagingProjects",
                type: "TEXT",
                maxLength: 20,
                nullable: false,
                defaultValue: "PanelFirst");

            // The reference width, height and rotation are nullable, so existing projects keep
            // NULL here until the values are set.
            migrationBuilder.AddColumn<double>(
                name: "MosaicReferenceHeightDegrees",
                table: "ImagingProjects",
                type: "REAL",
                nullable: true);

            migrationBuilder.AddColumn<double>(
                name: "MosaicReferenceRotationDegrees",
                table: "ImagingProjects",
                type: "REAL",
                nullable: true);

            // Only a plain nullable Guid column is added here, with no foreign key or index, so
            // deleting a telescope does not touch this value.
            migrationBuilder.AddColumn<Guid>(
                name: "MosaicReferenceTelescopeId",
                table: "ImagingProjects",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<double>(
                name: "MosaicReferenceWidthDegrees",
                table: "ImagingProjects",
                type: "REAL",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "MosaicRows",
                table: "ImagingProjects",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            // Defaulting to "Single" gives every pre-existing project a target mode without any
            // data rewrite.
            migrationBuilder.AddColumn<string>(
                name: "TargetMode",
                table: "ImagingProjects",
                type: "TEXT",
                maxLength: 20,
                nullable: false,
                defaultValue: "Single");

            // Each panel row holds one grid cell's position (Row, Column, PanelIndex) and its own
            // sky coordinates with an epoch string.
            migrationBuilder.CreateTable(
                name: "ProjectMosaicPanels",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProjectId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PanelIndex = table.Column<int>(type: "INTEGER", nullable: false),
                    Row = table.Column<int>(type: "INTEGER", nullable: false),
                    Column = table.Column<int>(type: "INTEGER", nullable: false),
                    RaHours = table.Column<double>(type: "REAL", nullable: false),
                    DecDegrees = table.Column<double>(type: "REAL", nullable: false),
                    Epoch = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProjectMosaicPanels", x => x.Id);
                    // Declination is accepted from -90 to 90 inclusive, so a pole at exactly 90
                    // passes.
                    table.CheckConstraint("CK_ProjectMosaicPanels_DecDegrees", "\"DecDegrees\" >= -90 AND \"DecDegrees\" <= 90");
                    // Right ascension must lie in [0, 24): a value of 24.0 is rejected and has to
                    // be stored as 0.
                    table.CheckConstraint("CK_ProjectMosaicPanels_RaHours", "\"RaHours\" >= 0 AND \"RaHours\" < 24");
                    // Cascade means deleting an ImagingProject removes all of its panels along
                    // with it.
                    table.ForeignKey(
                        name: "FK_ProjectMosaicPanels_ImagingProjects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "ImagingProjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Nullable so rows written before panels existed stay NULL, which reads as not tied to
            // any panel.
            migrationBuilder.AddColumn<Guid>(
                name: "MosaicPanelId",
                table: "ProjectExecutions",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "MosaicPanelId",
                table: "ProjectCaptureIntents",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "MosaicPanelId",
                table: "ProjectFrameAssessments",
                type: "TEXT",
                nullable: true);

            // These three indexes are non-unique; many executions, intents or assessments may
            // point at the same panel.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectExecutions_MosaicPanelId",
                table: "ProjectExecutions",
                column: "MosaicPanelId");

            migrationBuilder.CreateIndex(
                name: "IX_ProjectCaptureIntents_MosaicPanelId",
                table: "ProjectCaptureIntents",
                column: "MosaicPanelId");

            migrationBuilder.CreateIndex(
                name: "IX_ProjectFrameAssessments_MosaicPanelId",
                table: "ProjectFrameAssessments",
                column: "MosaicPanelId");

            // Within one project, no two panels may share a PanelIndex.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectMosaicPanels_ProjectId_PanelIndex",
                table: "ProjectMosaicPanels",
                columns: new[] { "ProjectId", "PanelIndex" },
                unique: true);

            // Within one project, each (Row, Column) cell can hold at most one panel, so
            // regenerating a grid must clear old panels before inserting overlapping cells.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectMosaicPanels_ProjectId_Row_Column",
                table: "ProjectMosaicPanels",
                columns: new[] { "ProjectId", "Row", "Column" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table removes its own indexes and its foreign key to ImagingProjects,
            // so they need no separate drop calls.
            migrationBuilder.DropTable(
                name: "ProjectMosaicPanels");

            // Each MosaicPanelId index is dropped before its column, because an index still
            // covering a column would block removing that column.
            migrationBuilder.DropIndex(
                name: "IX_ProjectFrameAssessments_MosaicPanelId",
                table: "ProjectFrameAssessments");

            migrationBuilder.DropIndex(
                name: "IX_ProjectExecutions_MosaicPanelId",
                table: "ProjectExecutions");

            migrationBuilder.DropIndex(
                name: "IX_ProjectCaptureIntents_MosaicPanelId",
                table: "ProjectCaptureIntents");

            migrationBuilder.DropColumn(
                name: "MosaicPanelId",
                table: "ProjectExecutions");

            migrationBuilder.DropColumn(
                name: "MosaicPanelId",
                table: "ProjectCaptureIntents");

            migrationBuilder.DropColumn(
                name: "MosaicPanelId",
                table: "ProjectFrameAssessments");

            // Dropping these columns discards every stored mosaic setting and target mode;
            // re-applying Up restores only the defaults, not the earlier values.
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
