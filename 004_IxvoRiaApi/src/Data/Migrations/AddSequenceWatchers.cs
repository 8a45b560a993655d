/*
 * Reverts the sequence-watcher schema by removing the SequenceWatcherRuns table and the
 * ExecutionLane and WatcherRunId columns on SequenceStepRuns.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddSequenceWatchers : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key from SequenceStepRuns is dropped first, because SequenceWatcherRuns
            // cannot be dropped while a constraint still references it.
            migrationBuilder.DropForeignKey(
                name: "FK_SequenceStepRuns_SequenceWatcherRuns_WatcherRunId",
                table: "SequenceStepRuns");

            migrationBuilder.DropTable(
                name: "SequenceWatcherRuns");

            // The index on WatcherRunId is removed before that column is dropped.
            migrationBuilder.DropIndex(
                name: "IX_SequenceStepRuns_WatcherRunId",
                table: "SequenceStepRuns");

            migrationBuilder.DropColumn(
                name: "ExecutionLane",
                table: "SequenceStepRuns");

            migrationBuilder.DropColumn(
                name: "WatcherRunId",
                table: "SequenceStepRuns");
        }
    }
}
