#nullable disable

using IxvoRia.Api.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace IxvoRia.Api.Data.Migrations
{
    public partial class AddProjectTargets : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_ProjectCaptureIntents_ProjectTargets_TargetId",
                table: "ProjectCaptureIntents");

            migrationBuilder.DropForeignKey(
                name: "FK_ProjectChannelGoals_ProjectTargets_TargetId",
                table: "ProjectChannelGoals");

            migrationBuilder.DropForeignKey(
                name: "FK_ProjectConstraints_ProjectTargets_TargetId",
                table: "ProjectConstraints");

            migrationBuilder.DropForeignKey(
                name: "FK_ProjectExecutions_ProjectTargets_TargetId",
                table: "ProjectExecutions");

            migrationBuilder.DropForeignKey(
                name: "FK_ProjectFrameAssessments_ProjectTargets_TargetId",
                table: "ProjectFrameAssessments");

            migrationBuilder.DropForeignKey(
                name: "FK_ProjectMosaicPanels_ProjectTargets_TargetId",
                table: "ProjectMosaicPanels");

            migrationBuilder.DropForeignKey(
                name: "FK_ProjectSessions_ProjectTargets_TargetId",
                table: "ProjectSessions");

            migrationBuilder.DropTable(
                name: "ProjectTargets");

            migrationBuilder.DropPrimaryKey(
                name: "PK_ProjectSessions",
                table: "ProjectSessions");

            migrationBuilder.DropIndex(
                name: "IX_ProjectSessions_ProjectId",
                table: "ProjectSessions");

            migrationBuilder.DropIndex(
                name: "IX_ProjectMosaicPanels_TargetId_Label",
                table: "ProjectMosaicPanels");

            migrationBuilder.DropIndex(
                name: "IX_ProjectMosaicPanels_TargetId_Row_Column",
                table: "ProjectMosaicPanels");

            migrationBuilder.DropIndex(
                name: "IX_ProjectMosaicPanels_TargetId_SortOrder",
                table: "ProjectMosaicPanels");

            migrationBuilder.DropCheckConstraint(
                name: "CK_ProjectMosaicPanels_Position",
                table: "ProjectMosaicPanels");

            migrationBuilder.DropIndex(
                name: "IX_ProjectFrameAssessments_TargetId_GoalId_EffectiveDecision",
                table: "ProjectFrameAssessments");

            migrationBuilder.DropIndex(
                name: "IX_ProjectExecutions_TargetId_Status",
                table: "ProjectExecutions");

            migrationBuilder.DropIndex(
                name: "IX_ProjectConstraints_TargetId_TypeId",
                table: "ProjectConstraints");

            migrationBuilder.DropIndex(
                name: "IX_ProjectChannelGoals_TargetId_ChannelId",
                table: "ProjectChannelGoals");

            migrationBuilder.DropIndex(
                name: "IX_ProjectCaptureIntents_TargetId",
                table: "ProjectCaptureIntents");

            migrationBuilder.DropColumn(
                name: "TargetId",
                table: "ProjectSessions");

            migrationBuilder.DropColumn(
                name: "Label",
                table: "ProjectMosaicPanels");

            migrationBuilder.DropColumn(
                name: "SortOrder",
                table: "ProjectMosaicPanels");

            migrationBuilder.DropColumn(
                name: "TargetId",
                table: "ProjectMosaicPanels");

            migrationBuilder.DropColumn(
                name: "TargetId",
                table: "ProjectFrameAssessments");

            migrationBuilder.DropColumn(
                name: "TargetId",
                table: "ProjectExecutions");

            migrationBuilder.DropColumn(
                name: "TargetId",
                table: "ProjectConstraints");

            migrationBuilder.DropColumn(
                name: "DeviceFilterName",
                table: "ProjectChannelGoals");

            migrationBuilder.DropColumn(
                name: "SelectionMode",
                table: "ProjectChannelGoals");

            migrationBuilder.DropColumn(
                name: "TargetId",
                table: "ProjectChannelGoals");

            migrationBuilder.DropColumn(
                name: "TargetId",
                table: "ProjectCaptureIntents");

            migrationBuilder.AlterColumn<int>(
                name: "Row",
                table: "ProjectMosaicPanels",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0,
                oldClrType: typeof(int),
                oldType: "INTEGER",
                oldNullable: true);

            migrationBuilder.AlterColumn<int>(
                name: "Column",
                table: "ProjectMosaicPanels",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0,
                oldClrType: typeof(int),
                oldType: "INTEGER",
                oldNullable: true);

            migrationBuilder.AddPrimaryKey(
                name: "PK_ProjectSessions",
                table: "ProjectSessions",
                columns: new[] { "ProjectId", "SessionId" });
        }
    }
}
