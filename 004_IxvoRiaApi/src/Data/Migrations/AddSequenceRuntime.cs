/*
 * Adds two tables: SequenceInstances, with one row per instance and an optional link to a row in
 * Sequences, and SequenceStepRuns, with one row per step run, each owned by an instance. Up
 * creates the parent table before the child so the child's foreign key has a table to point at,
 * then adds the indexes. Down drops the tables in reverse order. Guids are stored as TEXT,
 * booleans as INTEGER, and timestamp columns as plain strings.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace IxvoRia.Api.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(IxvoRiaDbContext))]
[Migration("20260804120000_AddSequenceRuntime")]
public partial class AddSequenceRuntime : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // SequenceId is nullable so an instance row can outlive its Sequences row, while
        // SequenceName and DefinitionSnapshotJson are required and stay in the row itself.
        migrationBuilder.CreateTable(
            name: "SequenceInstances",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                SequenceId = table.Column<Guid>(type: "TEXT", nullable: true),
                CompletedAt = table.Column<string>(type: "TEXT", nullable: true),
                ControllerId = table.Column<Guid>(type: "TEXT", nullable: true),
                CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                DebugMode = table.Column<bool>(type: "INTEGER", nullable: false),
                DebugStateJson = table.Column<string>(type: "TEXT", nullable: true),
                DefinitionSnapshotJson = table.Column<string>(type: "TEXT", nullable: false),
                DesiredState = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                ErrorMessage = table.Column<string>(type: "TEXT", nullable: true),
                InputValuesJson = table.Column<string>(type: "TEXT", nullable: false),
                NextItemId = table.Column<Guid>(type: "TEXT", nullable: true),
                OutputValuesJson = table.Column<string>(type: "TEXT", nullable: true),
                SequenceName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                StartedAt = table.Column<string>(type: "TEXT", nullable: true),
                Status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                TelescopeId = table.Column<Guid>(type: "TEXT", nullable: true),
                TelescopeName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                TelescopeType = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                VariablesJson = table.Column<string>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_SequenceInstances", x => x.Id);
                // SetNull means deleting a Sequences row clears SequenceId on its instances
                // instead of deleting them; this only works because SequenceId allows null.
                table.ForeignKey(
                    name: "FK_SequenceInstances_Sequences_SequenceId",
                    column: x => x.SequenceId,
                    principalTable: "Sequences",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.SetNull);
            });


        // InstanceId is required, so every step run must belong to an existing SequenceInstances
        // row.
        migrationBuilder.CreateTable(
            name: "SequenceStepRuns",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                InstanceId = table.Column<Guid>(type: "TEXT", nullable: false),
                ActionTypeId = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                Attempt = table.Column<int>(type: "INTEGER", nullable: false),
                CheckpointJson = table.Column<string>(type: "TEXT", nullable: true),
                ChosenOutPort = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                CompletedAt = table.Column<string>(type: "TEXT", nullable: true),
                DisplayName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ErrorMessage = table.Column<string>(type: "TEXT", nullable: true),
                InputsJson = table.Column<string>(type: "TEXT", nullable: true),
                ItemId = table.Column<Guid>(type: "TEXT", nullable: false),
                OutputsJson = table.Column<string>(type: "TEXT", nullable: true),
                Seq = table.Column<int>(type: "INTEGER", nullable: false),
                StartedAt = table.Column<string>(type: "TEXT", nullable: false),
                Status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                VariableWritesJson = table.Column<string>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_SequenceStepRuns", x => x.Id);
                // Cascade means deleting an instance also deletes all of its step runs, so no
                // orphaned step rows remain.
                table.ForeignKey(
                    name: "FK_SequenceStepRuns_SequenceInstances_InstanceId",
                    column: x => x.InstanceId,
                    principalTable: "SequenceInstances",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });


        // Indexes the foreign key column so lookups by sequence, and the SetNull update when a
        // sequence is deleted, do not need a full table scan.
        migrationBuilder.CreateIndex(
            name: "IX_SequenceInstances_SequenceId",
            table: "SequenceInstances",
            column: "SequenceId");


        // A non-unique index, because many instances can share a Status value; it speeds up
        // queries that filter instances by status.
        migrationBuilder.CreateIndex(
            name: "IX_SequenceInstances_Status",
            table: "SequenceInstances",
            column: "Status");


        // Deliberately not unique: the same ItemId can appear several times within one instance,
        // for example as separate rows that differ by Attempt or Seq.
        migrationBuilder.CreateIndex(
            name: "IX_SequenceStepRuns_InstanceId_ItemId",
            table: "SequenceStepRuns",
            columns: new[] { "InstanceId", "ItemId" });


        // Enforces that each Seq value occurs once per instance: instance A can hold Seq 1, 2 and
        // 3, and instance B can also use Seq 1, but a second Seq 2 row for A is rejected on
        // insert.
        migrationBuilder.CreateIndex(
            name: "IX_SequenceStepRuns_InstanceId_Seq",
            table: "SequenceStepRuns",
            columns: new[] { "InstanceId", "Seq" },
            unique: true);

    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The child table is dropped first because its foreign key references SequenceInstances;
        // dropping the parent first would fail wherever foreign keys are enforced.
        migrationBuilder.DropTable(
            name: "SequenceStepRuns");

        // Dropping this table also removes its primary key and its two indexes, so they need no
        // separate drop calls.
        migrationBuilder.DropTable(
            name: "SequenceInstances");
    }
}
