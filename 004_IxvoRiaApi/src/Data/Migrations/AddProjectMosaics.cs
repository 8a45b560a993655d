/*
 * Extends the imaging-project schema so a project can be split into a grid of sky panels. The
 * migration adds mosaic settings to ImagingProjects and creates ProjectMosaicPanels, which holds
 * one row per panel with its grid position and coordinates. Capture intents, executions and frame
 * assessments get an optional panel reference. The panel table is created before the foreign keys
 * that point at it are added, since those keys need the principal table to exist.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddProjectMosaics : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing assessment rows stay valid with a null value, which leaves
            // them tied to no panel.
            migrationBuilder.AddColumn<Guid>(
                name: "MosaicPanelId",
                table: "ProjectFrameAssessments",
                type: "TEXT",
                nullable: true);

            // Nullable for the same reason, so executions recorded before mosaics existed keep a
            // null panel reference.
            migrationBuilder.AddColumn<Guid>(
                name: "MosaicPanelId",
                table: "ProjectExecutions",
                type: "TEXT",
                nullable: true);

            // Nullable too, so a capture intent can still target a whole project rather than one
            // panel.
            migrationBuilder.AddColumn<Guid>(
                name: "MosaicPanelId",
                table: "ProjectCaptureIntents",
                type: "TEXT",
                nullable: true);

            // Non-nullable columns need a default so rows already in ImagingProjects get a value;
            // with MosaicRows below, each existing project gets a 2-column by 1-row grid.
            migrationBuilder.AddColumn<int>(
                name: "MosaicColumns",
                table: "ImagingProjects",
                type: "INTEGER",
                nullable: false,
                defaultValue: 2);

            // Existing projects get 15 as their stored overlap value.
            migrationBuilder.AddColumn<double>(
                name: "MosaicOverlapPercent",
                table: "ImagingProjects",
                type: "REAL",
                nullable: false,
                defaultValue: 15d);

            // Stored as text capped at 20 characters; existing rows get "PanelFirst".
            migrationBuilder.AddColumn<string>(
                name: "MosaicPlanMode",
                table: "ImagingProjects",
                type: "TEXT",
                maxLength: 20,
                nullable: false,
                defaultValue: "PanelFirst");

            // The reference width, height, rotation and telescope columns are nullable with no
            // default, so existing projects have none set.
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

            // Defaults to 1 row, which pairs with the 2-column default above.
            migrationBuilder.AddColumn<int>(
                name: "MosaicRows",
                table: "ImagingProjects",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            // Existing projects get "Single", which keeps them in a non-mosaic target mode.
            migrationBuilder.AddColumn<string>(
                name: "TargetMode",
                table: "ImagingProjects",
                type: "TEXT",
                maxLength: 20,
                nullable: false,
                defaultValue: "Single");

            // Each panel row stores its grid cell, a sequential index and its own RA/Dec and
            // epoch, so every panel has its own coordinates.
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
                    // Limits declination to the range -90 to 90 inclusive, so both poles are
                    // allowed.
                    table.CheckConstraint("CK_ProjectMosaicPanels_DecDegrees", "\"DecDegrees\" >= -90 AND \"DecDegrees\" <= 90");
                    // RA is in hours with 24 excluded, so 24.0 is rejected and must be stored as
                    // 0.0; an RA of 23.99 is accepted.
                    table.CheckConstraint("CK_ProjectMosaicPanels_RaHours", "\"RaHours\" >= 0 AND \"RaHours\" < 24");
                    // Cascade means deleting a project deletes all its panels in the database.
                    table.ForeignKey(
                        name: "FK_ProjectMosaicPanels_ImagingProjects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "ImagingProjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // These indexes on MosaicPanelId support lookups through the foreign keys added at the
            // end.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectFrameAssessments_MosaicPanelId",
                table: "ProjectFrameAssessments",
                column: "MosaicPanelId");

            migrationBuilder.CreateIndex(
                name: "IX_ProjectExecutions_MosaicPanelId",
                table: "ProjectExecutions",
                column: "MosaicPanelId");

            migrationBuilder.CreateIndex(
                name: "IX_ProjectCaptureIntents_MosaicPanelId",
                table: "ProjectCaptureIntents",
                column: "MosaicPanelId");

            // Keeps each panel index unique within a project, so two panels of one project cannot
            // share index 0.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectMosaicPanels_ProjectId_PanelIndex",
                table: "ProjectMosaicPanels",
                columns: new[] { "ProjectId", "PanelIndex" },
                unique: true);

            // Allows only one panel per grid cell in a project, so a project cannot have two
            // panels at row 0, column 1.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectMosaicPanels_ProjectId_Row_Column",
                table: "ProjectMosaicPanels",
                columns: new[] { "ProjectId", "Row", "Column" },
                unique: true);

            // Restrict blocks deleting a panel while any capture intent still references it; those
            // rows must be cleared or pointed elsewhere first.
            migrationBuilder.AddForeignKey(
                name: "FK_ProjectCaptureIntents_ProjectMosaicPanels_MosaicPanelId",
                table: "ProjectCaptureIntents",
                column: "MosaicPanelId",
                principalTable: "ProjectMosaicPanels",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // The same restriction applies to executions that reference the panel.
            migrationBuilder.AddForeignKey(
                name: "FK_ProjectExecutions_ProjectMosaicPanels_MosaicPanelId",
                table: "ProjectExecutions",
                column: "MosaicPanelId",
                principalTable: "ProjectMosaicPanels",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Frame assessments likewise stop their panel from being deleted until the reference
            // is removed.
            migrationBuilder.AddForeignKey(
                name: "FK_ProjectFrameAssessments_ProjectMosaicPanels_MosaicPanelId",
                table: "ProjectFrameAssessments",
                column: "MosaicPanelId",
                principalTable: "ProjectMosaicPanels",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }
    }
}
