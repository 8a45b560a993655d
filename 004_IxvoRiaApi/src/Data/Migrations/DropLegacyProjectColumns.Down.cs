/*
 * Reverts a schema change that removed project-level columns. It puts the target, mosaic,
 * image-quality and darkness settings back on ImagingProjects, restores ProjectId on
 * ProjectMosaicPanels, ProjectConstraints and ProjectChannelGoals plus PanelIndex on panels, and
 * recreates the ProjectTelescopeChannelConfigs table. EF Core calls Down when the database is
 * migrated back past this migration, and the steps run in the order written. Columns come first,
 * then the new table, indexes, check constraints and foreign keys last, because each later step
 * names columns or tables that an earlier step creates. Restored columns do not get their former
 * data back: existing rows receive only the default given here, or NULL.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    /// <inheritdoc />
    public partial class DropLegacyProjectColumns : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Removes the ordering index keyed on TargetId; ordering by ProjectId and SortOrder is
            // indexed again further down, once ProjectId exists.
            migrationBuilder.DropIndex(
                name: "IX_ProjectChannelGoals_TargetId_SortOrder",
                table: "ProjectChannelGoals");

            // Non-null with default 0, so every existing panel row gets PanelIndex 0 and keeps it
            // until the row is rewritten.
            migrationBuilder.AddColumn<int>(
                name: "PanelIndex",
                table: "ProjectMosaicPanels",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Each of the three child tables gets back a non-null ProjectId filled from the
            // default given. The column has to exist before the indexes and foreign keys at the
            // end refer to it.
            migrationBuilder.AddColumn<Guid>(
                name: "ProjectId",
                table: "ProjectMosaicPanels",
                type: "TEXT",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            migrationBuilder.AddColumn<Guid>(
                name: "ProjectId",
                table: "ProjectConstraints",
                type: "TEXT",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            migrationBuilder.AddColumn<Guid>(
                name: "ProjectId",
                table: "ProjectChannelGoals",
                type: "TEXT",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            // Non-null with no length limit; existing project rows receive the default given.
            migrationBuilder.AddColumn<string>(
                name: "AcquisitionSettingsJson",
                table: "ImagingProjects",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // Capped at 30 characters; the 20-character default fits, so existing rows can take
            // it.
            migrationBuilder.AddColumn<string>(
                name: "DarknessRequirement",
                table: "ImagingProjects",
                type: "TEXT",
                maxLength: 30,
                nullable: false,
                defaultValue: "AstronomicalTwilight");

            // MaxEccentricity, MaxFwhmArcseconds and MinStarCount are nullable, so existing rows
            // hold NULL, which passes the IS NULL branch of each check added below.
            migrationBuilder.AddColumn<double>(
                name: "MaxEccentricity",
                table: "ImagingProjects",
                type: "REAL",
                nullable: true);

            migrationBuilder.AddColumn<double>(
                name: "MaxFwhmArcseconds",
                table: "ImagingProjects",
                type: "REAL",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "MinStarCount",
                table: "ImagingProjects",
                type: "INTEGER",
                nullable: true);

            // MosaicColumns and MosaicRows both default to 2 and get no range check, so any
            // integer is accepted.
            migrationBuilder.AddColumn<int>(
                name: "MosaicColumns",
                table: "ImagingProjects",
                type: "INTEGER",
                nullable: false,
                defaultValue: 2);

            // Existing rows get 15.0; no check constraint bounds this value.
            migrationBuilder.AddColumn<double>(
                name: "MosaicOverlapPercent",
                table: "ImagingProjects",
                type: "REAL",
                nullable: false,
                defaultValue: 15.0);

            // Limited to 20 characters; the default "PanelFirst" uses 10.
            migrationBuilder.AddColumn<string>(
                name: "MosaicPlanMode",
                table: "ImagingProjects",
                type: "TEXT",
                maxLength: 20,
                nullable: false,
                defaultValue: "PanelFirst");

            // The four MosaicReference* values are nullable, so existing rows start as NULL.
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

            // Stored as TEXT like the other Guid columns; no foreign key or index is added for it
            // here.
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
                defaultValue: 2);

            migrationBuilder.AddColumn<double>(
                name: "RequiredCameraRotationDegrees",
                table: "ImagingProjects",
                type: "REAL",
                nullable: true);

            // Non-null and filled from the default given; it is indexed and tied to SpaceObjects
            // with Restrict further down.
            migrationBuilder.AddColumn<Guid>(
                name: "SpaceObjectId",
                table: "ImagingProjects",
                type: "TEXT",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            // The 0.0 default lies inside -90..90, so rows filled by it satisfy the declination
            // check added later.
            migrationBuilder.AddColumn<double>(
                name: "TargetDecDegrees",
                table: "ImagingProjects",
                type: "REAL",
                nullable: false,
                defaultValue: 0.0);

            // Non-null with a 20-character cap, filled from the default given.
            migrationBuilder.AddColumn<string>(
                name: "TargetEpoch",
                table: "ImagingProjects",
                type: "TEXT",
                maxLength: 20,
                nullable: false,
                defaultValue: "");

            // Capped at 20 characters; the default "Single" is 6.
            migrationBuilder.AddColumn<string>(
                name: "TargetMode",
                table: "ImagingProjects",
                type: "TEXT",
                maxLength: 20,
                nullable: false,
                defaultValue: "Single");

            // The 0.0 default meets the 0 <= RA < 24 check added later, so existing rows are
            // accepted.
            migrationBuilder.AddColumn<double>(
                name: "TargetRaHours",
                table: "ImagingProjects",
                type: "REAL",
                nullable: false,
                defaultValue: 0.0);

            // Both referenced tables, ProjectChannelGoals and ProjectTelescopeAssignments, must
            // exist before this runs. Role is non-null without a default, which is possible
            // because the table starts empty.
            migrationBuilder.CreateTable(
                name: "ProjectTelescopeChannelConfigs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AssignmentId = table.Column<Guid>(type: "TEXT", nullable: false),
                    GoalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    ExposureSecondsOverride = table.Column<double>(type: "REAL", nullable: true),
                    Priority = table.Column<int>(type: "INTEGER", nullable: true),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    Role = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProjectTelescopeChannelConfigs", x => x.Id);
                    // An override may be left NULL to mean none; when set it must be strictly
                    // positive, so 0.5 is accepted and 0 is rejected.
                    table.CheckConstraint("CK_ProjectTelescopeChannelConfigs_ExposureSecondsOverride", "\"ExposureSecondsOverride\" IS NULL OR \"ExposureSecondsOverride\" > 0");
                    // Deleting a channel goal also deletes every config that points to it.
                    table.ForeignKey(
                        name: "FK_ProjectTelescopeChannelConfigs_ProjectChannelGoals_GoalId",
                        column: x => x.GoalId,
                        principalTable: "ProjectChannelGoals",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a telescope assignment likewise deletes its configs.
                    table.ForeignKey(
                        name: "FK_ProjectTelescopeChannelConfigs_ProjectTelescopeAssignments_AssignmentId",
                        column: x => x.AssignmentId,
                        principalTable: "ProjectTelescopeAssignments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Non-unique, so two panels of one project may share a PanelIndex. This applies to the
            // rows all set to 0 by the rollback.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectMosaicPanels_ProjectId_PanelIndex",
                table: "ProjectMosaicPanels",
                columns: new[] { "ProjectId", "PanelIndex" });

            // Also non-unique; it serves lookups by project and then by the Row and Column
            // columns.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectMosaicPanels_ProjectId_Row_Column",
                table: "ProjectMosaicPanels",
                columns: new[] { "ProjectId", "Row", "Column" });

            // Leads with ProjectId, so it also serves lookups by project alone.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectConstraints_ProjectId_TypeId",
                table: "ProjectConstraints",
                columns: new[] { "ProjectId", "TypeId" });

            // The pair is not unique here, so a project may list the same channel more than once.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectChannelGoals_ProjectId_ChannelId",
                table: "ProjectChannelGoals",
                columns: new[] { "ProjectId", "ChannelId" });

            // This takes the place of the TargetId-based ordering index dropped at the start.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectChannelGoals_ProjectId_SortOrder",
                table: "ProjectChannelGoals",
                columns: new[] { "ProjectId", "SortOrder" });

            // Speeds lookups of projects by SpaceObjectId, including the check the Restrict
            // foreign key below makes when a space object is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_ImagingProjects_SpaceObjectId",
                table: "ImagingProjects",
                column: "SpaceObjectId");

            // Allows 0 up to but not including 1: 0.99 passes, 1.0 fails, and NULL passes.
            migrationBuilder.AddCheckConstraint(
                name: "CK_ImagingProjects_MaxEccentricity",
                table: "ImagingProjects",
                sql: "\"MaxEccentricity\" IS NULL OR (\"MaxEccentricity\" >= 0 AND \"MaxEccentricity\" < 1)");

            // A FWHM limit, when set, must be above zero; 0 is rejected.
            migrationBuilder.AddCheckConstraint(
                name: "CK_ImagingProjects_MaxFwhmArcseconds",
                table: "ImagingProjects",
                sql: "\"MaxFwhmArcseconds\" IS NULL OR \"MaxFwhmArcseconds\" > 0");

            // Zero stars is allowed; negatives are rejected.
            migrationBuilder.AddCheckConstraint(
                name: "CK_ImagingProjects_MinStarCount",
                table: "ImagingProjects",
                sql: "\"MinStarCount\" IS NULL OR \"MinStarCount\" >= 0");

            // Both ends are inclusive, so -90 and 90 pass while 90.1 fails.
            migrationBuilder.AddCheckConstraint(
                name: "CK_ImagingProjects_TargetDecDegrees",
                table: "ImagingProjects",
                sql: "\"TargetDecDegrees\" >= -90 AND \"TargetDecDegrees\" <= 90");

            // The upper bound is exclusive: 23.99 passes and 24 fails.
            migrationBuilder.AddCheckConstraint(
                name: "CK_ImagingProjects_TargetRaHours",
                table: "ImagingProjects",
                sql: "\"TargetRaHours\" >= 0 AND \"TargetRaHours\" < 24");

            // Unique, so each assignment has at most one config per goal; a second insert with the
            // same pair is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectTelescopeChannelConfigs_AssignmentId_GoalId",
                table: "ProjectTelescopeChannelConfigs",
                columns: new[] { "AssignmentId", "GoalId" },
                unique: true);

            // The composite index above leads with AssignmentId, so lookups and cascades by GoalId
            // alone need this separate index.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectTelescopeChannelConfigs_GoalId",
                table: "ProjectTelescopeChannelConfigs",
                column: "GoalId");

            // Restrict means a space object cannot be deleted while any project still refers to
            // it.
            migrationBuilder.AddForeignKey(
                name: "FK_ImagingProjects_SpaceObjects_SpaceObjectId",
                table: "ImagingProjects",
                column: "SpaceObjectId",
                principalTable: "SpaceObjects",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Deleting a project also removes its channel goals, and through the goal foreign key
            // above, their channel configs.
            migrationBuilder.AddForeignKey(
                name: "FK_ProjectChannelGoals_ImagingProjects_ProjectId",
                table: "ProjectChannelGoals",
                column: "ProjectId",
                principalTable: "ImagingProjects",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Deleting a project also removes its constraints.
            migrationBuilder.AddForeignKey(
                name: "FK_ProjectConstraints_ImagingProjects_ProjectId",
                table: "ProjectConstraints",
                column: "ProjectId",
                principalTable: "ImagingProjects",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Deleting a project also removes its mosaic panels.
            migrationBuilder.AddForeignKey(
                name: "FK_ProjectMosaicPanels_ImagingProjects_ProjectId",
                table: "ProjectMosaicPanels",
                column: "ProjectId",
                principalTable: "ImagingProjects",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
