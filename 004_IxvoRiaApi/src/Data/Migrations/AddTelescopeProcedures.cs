/*
 * An Entity Framework Core migration that extends the schema for telescope procedures. Up adds two
 * nullable columns to Telescopes, then creates the TelescopeProcedures table, which holds foreign
 * keys to Telescopes and Sequences, and indexes it. Down reverses these changes in the opposite
 * order. Rolling back discards any data stored in the new table and columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1861 // Avoid constant arrays as arguments

namespace IxvoRia.Api.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(IxvoRiaDbContext))]
    [Migration("20261003235145_AddTelescopeProcedures")]
    public partial class AddTelescopeProcedures : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing Telescopes rows need no default value when it is
            // added. Values may be up to 1000 characters.
            migrationBuilder.AddColumn<string>(
                name: "GetReadyError",
                table: "Telescopes",
                type: "TEXT",
                maxLength: 1000,
                nullable: true);

            // The Guid is stored as TEXT, so this column also starts as null on every existing
            // telescope.
            migrationBuilder.AddColumn<Guid>(
                name: "GetReadyInstanceId",
                table: "Telescopes",
                type: "TEXT",
                nullable: true);

            // Mode, FailurePolicy and UpdatedAt are stored as TEXT, so SQLite compares and sorts
            // them as strings.
            migrationBuilder.CreateTable(
                name: "TelescopeProcedures",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    TelescopeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Event = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Mode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    StepsJson = table.Column<string>(type: "TEXT", nullable: false),
                    SequenceId = table.Column<Guid>(type: "TEXT", nullable: true),
                    FailurePolicy = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    UpdatedAt = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TelescopeProcedures", x => x.Id);
                    // With Restrict, deleting a Sequence fails while any procedure still
                    // references it. Rows whose SequenceId is null are not affected.
                    table.ForeignKey(
                        name: "FK_TelescopeProcedures_Sequences_SequenceId",
                        column: x => x.SequenceId,
                        principalTable: "Sequences",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // With Cascade, deleting a telescope also deletes all of its procedures.
                    table.ForeignKey(
                        name: "FK_TelescopeProcedures_Telescopes_TelescopeId",
                        column: x => x.TelescopeId,
                        principalTable: "Telescopes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_TelescopeProcedures_SequenceId",
                table: "TelescopeProcedures",
                column: "SequenceId");

            // The unique pair allows at most one procedure per Event for each telescope, so
            // inserting a second row with the same TelescopeId and Event fails. The index also
            // leads with TelescopeId, so it serves lookups by that column and no separate
            // TelescopeId index is created.
            migrationBuilder.CreateIndex(
                name: "IX_TelescopeProcedures_TelescopeId_Event",
                table: "TelescopeProcedures",
                columns: new[] { "TelescopeId", "Event" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The table is dropped first, reversing Up, where it was created last.
            migrationBuilder.DropTable(
                name: "TelescopeProcedures");

            migrationBuilder.DropColumn(
                name: "GetReadyError",
                table: "Telescopes");

            migrationBuilder.DropColumn(
                name: "GetReadyInstanceId",
                table: "Telescopes");
        }
    }
}
