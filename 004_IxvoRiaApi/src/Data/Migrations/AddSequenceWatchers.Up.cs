using IxvoRia.Api.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(IxvoRiaDbContext))]
[Migration("20260828112739_AddSequenceWatchers")]
public partial class AddSequenceWatchers : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Rows that already exist get the lane "Main". SQLite can only add a non-null column to a
        // table with rows if the column has a default.
        migrationBuilder.AddColumn<string>(
            name: "ExecutionLane",
            table: "SequenceStepRuns",
            type: "TEXT",
            maxLength: 20,
            nullable: false,
            defaultValue: "Main");


        // Nullable because the step runs that already exist belong to no watcher run.
        migrationBuilder.AddColumn<Guid>(
            name: "WatcherRunId",
            table: "SequenceStepRuns",
            type: "TEXT",
            nullable: true);


        // The instance foreign key cascades, so deleting a sequence instance also deletes its
        // watcher runs. Those deletions in turn cascade to any step runs that point at them.
        migrationBuilder.CreateTable(
            name: "SequenceWatcherRuns",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                InstanceId = table.Column<Guid>(type: "TEXT", nullable: false),
                Attempt = table.Column<int>(type: "INTEGER", nullable: false),
                CompletedAt = table.Column<string>(type: "TEXT", nullable: true),
                ErrorMessage = table.Column<string>(type: "TEXT", nullable: true),
                HandlerNextItemId = table.Column<Guid>(type: "TEXT", nullable: true),
                InterruptedItemId = table.Column<Guid>(type: "TEXT", nullable: true),
                InterruptedStepRunId = table.Column<Guid>(type: "TEXT", nullable: true),
                Phase = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                PostMountStateJson = table.Column<string>(type: "TEXT", nullable: true),
                PreMountStateJson = table.Column<string>(type: "TEXT", nullable: true),
                SettingsJson = table.Column<string>(type: "TEXT", nullable: false),
                TargetJson = table.Column<string>(type: "TEXT", nullable: false),
                TriggeredAt = table.Column<string>(type: "TEXT", nullable: false),
                WatcherItemId = table.Column<Guid>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_SequenceWatcherRuns", x => x.Id);
                table.ForeignKey(
                    name: "FK_SequenceWatcherRuns_SequenceInstances_InstanceId",
                    column: x => x.InstanceId,
                    principalTable: "SequenceInstances",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });


        migrationBuilder.CreateIndex(
            name: "IX_SequenceStepRuns_WatcherRunId",
            table: "SequenceStepRuns",
            column: "WatcherRunId");


        // Not unique, so an instance may hold any number of watcher runs in the same phase.
        migrationBuilder.CreateIndex(
            name: "IX_SequenceWatcherRuns_InstanceId_Phase",
            table: "SequenceWatcherRuns",
            columns: new[] { "InstanceId", "Phase" });


        // Not unique, so two runs of one watcher item with the same TriggeredAt are not blocked
        // here.
        migrationBuilder.CreateIndex(
            name: "IX_SequenceWatcherRuns_InstanceId_WatcherItemId_TriggeredAt",
            table: "SequenceWatcherRuns",
            columns: new[] { "InstanceId", "WatcherItemId", "TriggeredAt" });


        // This runs after CreateTable because it references SequenceWatcherRuns. On SQLite, adding
        // a foreign key rebuilds SequenceStepRuns from the borrowed target model. Deleting a
        // watcher run deletes the step runs that point to it.
        migrationBuilder.AddForeignKey(
            name: "FK_SequenceStepRuns_SequenceWatcherRuns_WatcherRunId",
            table: "SequenceStepRuns",
            column: "WatcherRunId",
            principalTable: "SequenceWatcherRuns",
            principalColumn: "Id",
            onDelete: ReferentialAction.Cascade);
    }
}
