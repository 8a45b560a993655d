/*
 * Schema migration that removes legacy project columns, their table, and the keys, indexes and
 * check constraints tied to them, then adds one index keyed on TargetId. Up runs in dependency
 * order: foreign keys first, then the standalone table, then indexes and check constraints, then
 * the columns those objects referenced, and finally the new index. Each dropped column and the
 * dropped table take their stored data with them, and nothing in Up copies that data elsewhere. EF
 * Core applies migrations in order of the ID string in the Migration attribute and records that ID
 * once Up succeeds.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(IxvoRiaDbContext))]
    [Migration("20260909151717_DropLegacyProjectColumns")]
    public partial class DropLegacyProjectColumns : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This key sits on ImagingProjects.SpaceObjectId, and it is dropped before that column
            // and its index are removed further down.
            migrationBuilder.DropForeignKey(
                name: "FK_ImagingProjects_SpaceObjects_SpaceObjectId",
                table: "ImagingProjects");

            // This key and the two after it link the child tables to ImagingProjects through
            // ProjectId, so they must be dropped before the ProjectId columns are removed from
            // those tables.
            migrationBuilder.DropForeignKey(
                name: "FK_ProjectChannelGoals_ImagingProjects_ProjectId",
                table: "ProjectChannelGoals");

            migrationBuilder.DropForeignKey(
                name: "FK_ProjectConstraints_ImagingProjects_ProjectId",
                table: "ProjectConstraints");

            migrationBuilder.DropForeignKey(
                name: "FK_ProjectMosaicPanels_ImagingProjects_ProjectId",
                table: "ProjectMosaicPanels");

            // The whole table and all its rows are removed, rather than just some of its columns.
            migrationBuilder.DropTable(
                name: "ProjectTelescopeChannelConfigs");

            // This index and the index after it include ProjectId or PanelIndex, so they are
            // dropped before those columns are dropped.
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

            // The grouping by ProjectId and SortOrder is recreated at the end as TargetId and
            // SortOrder, once ProjectId is gone.
            migrationBuilder.DropIndex(
                name: "IX_ProjectChannelGoals_ProjectId_SortOrder",
                table: "ProjectChannelGoals");

            migrationBuilder.DropIndex(
                name: "IX_ImagingProjects_SpaceObjectId",
                table: "ImagingProjects");

            // These five check constraints test columns that are dropped below, and many databases
            // refuse to drop a column that a constraint still references.
            migrationBuilder.DropCheckConstraint(
                name: "CK_ImagingProjects_MaxEccentricity",
                table: "ImagingProjects");

            migrationBuilder.DropCheckConstraint(
                name: "CK_ImagingProjects_MaxFwhmArcseconds",
                table: "ImagingProjects");

            migrationBuilder.DropCheckConstraint(
                name: "CK_ImagingProjects_MinStarCount",
                table: "ImagingProjects");

            migrationBuilder.DropCheckConstraint(
                name: "CK_ImagingProjects_TargetDecDegrees",
                table: "ImagingProjects");

            migrationBuilder.DropCheckConstraint(
                name: "CK_ImagingProjects_TargetRaHours",
                table: "ImagingProjects");

            migrationBuilder.DropColumn(
                name: "PanelIndex",
                table: "ProjectMosaicPanels");

            // The three ProjectId drops run only after the foreign keys and indexes above have
            // released these columns.
            migrationBuilder.DropColumn(
                name: "ProjectId",
                table: "ProjectMosaicPanels");

            migrationBuilder.DropColumn(
                name: "ProjectId",
                table: "ProjectConstraints");

            migrationBuilder.DropColumn(
                name: "ProjectId",
                table: "ProjectChannelGoals");

            migrationBuilder.DropColumn(
                name: "AcquisitionSettingsJson",
                table: "ImagingProjects");

            migrationBuilder.DropColumn(
                name: "DarknessRequirement",
                table: "ImagingProjects");

            migrationBuilder.DropColumn(
                name: "MaxEccentricity",
                table: "ImagingProjects");

            migrationBuilder.DropColumn(
                name: "MaxFwhmArcseconds",
                table: "ImagingProjects");

            migrationBuilder.DropColumn(
                name: "MinStarCount",
                table: "ImagingProjects");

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
                name: "RequiredCameraRotationDegrees",
                table: "ImagingProjects");

            // SpaceObjectId can only be dropped now, because its foreign key and
            // IX_ImagingProjects_SpaceObjectId were removed earlier.
            migrationBuilder.DropColumn(
                name: "SpaceObjectId",
                table: "ImagingProjects");

            migrationBuilder.DropColumn(
                name: "TargetDecDegrees",
                table: "ImagingProjects");

            migrationBuilder.DropColumn(
                name: "TargetEpoch",
                table: "ImagingProjects");

            migrationBuilder.DropColumn(
                name: "TargetMode",
                table: "ImagingProjects");

            migrationBuilder.DropColumn(
                name: "TargetRaHours",
                table: "ImagingProjects");

            // Up never adds TargetId, so that column must already exist on ProjectChannelGoals
            // before this runs. No unique option is passed, so duplicate TargetId and SortOrder
            // pairs are still allowed.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectChannelGoals_TargetId_SortOrder",
                table: "ProjectChannelGoals",
                columns: new[] { "TargetId", "SortOrder" });
        }
    }
}
