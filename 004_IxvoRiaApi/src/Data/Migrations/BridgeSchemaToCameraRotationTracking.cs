/*
 * Adds the system-key columns to Sequences, a SequenceRoleBindings table tied to Sequences, a
 * unique index on the system key and two link columns on ProjectSessions. Up only adds: every new
 * column is nullable or given a default, so rows already in Sequences and ProjectSessions stay
 * valid. Down removes the same objects, dropping the binding table first and each index before the
 * column it covers.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    /// <summary>
    /// Adds what AddCameraRotationTracking's model has and no earlier migration adds: the system
    /// sequence keys, the sequence role bindings and the project session link columns.
    /// </summary>
    [DbContext(typeof(IxvoRiaDbContext))]
    [Migration("20260831200000_BridgeSchemaToCameraRotationTracking")]
    public partial class BridgeSchemaToCameraRotationTracking : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "OriginSystemKey",
                table: "Sequences",
                type: "TEXT",
                maxLength: 100,
                nullable: true);


            migrationBuilder.AddColumn<string>(
                name: "SystemKey",
                table: "Sequences",
                type: "TEXT",
                maxLength: 100,
                nullable: true);


            // NOT NULL needs a default for the rows already present, so every existing sequence
            // starts at version 0.
            migrationBuilder.AddColumn<int>(
                name: "SystemVersion",
                table: "Sequences",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);


            // One row per role: the role key alone is the primary key, so a role points at one
            // sequence at a time.
            migrationBuilder.CreateTable(
                name: "SequenceRoleBindings",
                columns: table => new
                {
                    RoleKey = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    SequenceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    BoundAt = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SequenceRoleBindings", x => x.RoleKey);
                    // Restrict refuses to delete a sequence while a role binding still points at
                    // it; the binding has to be removed or rebound first.
                    table.ForeignKey(
                        name: "FK_SequenceRoleBindings_Sequences_SequenceId",
                        column: x => x.SequenceId,
                        principalTable: "Sequences",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });


            // The filter keeps null keys out of the index, so any number of sequences may have no
            // system key while each non-null key can appear only once.
            migrationBuilder.CreateIndex(
                name: "IX_Sequences_SystemKey",
                table: "Sequences",
                column: "SystemKey",
                unique: true,
                filter: "\"SystemKey\" IS NOT NULL");


            // Non-unique, so one sequence may hold several roles; the index serves lookups from a
            // sequence to its bindings.
            migrationBuilder.CreateIndex(
                name: "IX_SequenceRoleBindings_SequenceId",
                table: "SequenceRoleBindings",
                column: "SequenceId");


            migrationBuilder.AddColumn<Guid>(
                name: "FirstExecutionId",
                table: "ProjectSessions",
                type: "TEXT",
                nullable: true);

            // NOT NULL with an empty-string default, so sessions created before this migration get
            // an empty LinkedAt rather than a null.
            migrationBuilder.AddColumn<string>(
                name: "LinkedAt",
                table: "ProjectSessions",
                type: "TEXT",
                nullable: false,
                defaultValue: "");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The binding table holds the only foreign key here into Sequences, so it goes before
            // Sequences' own columns are dropped.
            migrationBuilder.DropTable(
                name: "SequenceRoleBindings");

            // An index has to go before the column it covers, or SystemKey can't be dropped.
            migrationBuilder.DropIndex(
                name: "IX_Sequences_SystemKey",
                table: "Sequences");

            migrationBuilder.DropColumn(
                name: "OriginSystemKey",
                table: "Sequences");

            migrationBuilder.DropColumn(
                name: "SystemKey",
                table: "Sequences");

            migrationBuilder.DropColumn(
                name: "SystemVersion",
                table: "Sequences");

            migrationBuilder.DropColumn(
                name: "FirstExecutionId",
                table: "ProjectSessions");

            migrationBuilder.DropColumn(
                name: "LinkedAt",
                table: "ProjectSessions");
        }
    }
}
