/*
 * Undoes the imaging-project schema change by removing the foreign key from SequenceInstances,
 * dropping ten project tables, and finally removing the index and the Origin and
 * ProjectExecutionId columns from SequenceInstances.
 */
#nullable disable
using System.Text.Json;
using Microsoft.EntityFrameworkCore.Migrations;

namespace IxvoRia.Api.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddImagingProjects : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Going by EF's FK_dependent_principal_column naming, this key ties SequenceInstances
            // to ProjectExecutions. It is removed first because ProjectExecutions cannot be
            // dropped while a key still references it.
            migrationBuilder.DropForeignKey(
                name: "FK_SequenceInstances_ProjectExecutions_ProjectExecutionId",
                table: "SequenceInstances");

            migrationBuilder.DropTable(
                name: "ProjectConstraints");

            migrationBuilder.DropTable(
                name: "ProjectExecutionGoals");

            migrationBuilder.DropTable(
                name: "ProjectFrameAssessments");

            migrationBuilder.DropTable(
                name: "ProjectSessions");

            migrationBuilder.DropTable(
                name: "ProjectTelescopeChannelConfigs");

            migrationBuilder.DropTable(
                name: "ProjectCaptureIntents");

            migrationBuilder.DropTable(
                name: "ProjectChannelGoals");

            migrationBuilder.DropTable(
                name: "ProjectExecutions");

            migrationBuilder.DropTable(
                name: "ProjectTelescopeAssignments");

            migrationBuilder.DropTable(
                name: "ImagingProjects");

            // The index is built on ProjectExecutionId, so it is dropped before that column is
            // removed further down.
            migrationBuilder.DropIndex(
                name: "IX_SequenceInstances_ProjectExecutionId",
                table: "SequenceInstances");

            migrationBuilder.DropColumn(
                name: "Origin",
                table: "SequenceInstances");

            migrationBuilder.DropColumn(
                name: "ProjectExecutionId",
                table: "SequenceInstances");
        }
    }
}
