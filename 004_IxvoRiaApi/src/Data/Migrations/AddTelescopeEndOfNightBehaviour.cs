/*
 * Schema migration that moves the end-of-night shutdown setting from each project–telescope
 * assignment onto the telescope row. Up adds the two telescope columns, copies the old assignment
 * values into them with SQL, then adds the new range check and drops the old check and columns.
 * That order matters, because the copy reads IdlePolicy and IdleGraceMinutes, which must still
 * exist. Down drops the telescope columns and recreates the assignment columns with fixed
 * defaults, without copying values back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    /// <inheritdoc />
    // Moves the End of Night shutdown decision out of the per-assignment idle
    // behaviour (IdlePolicy / IdleGraceMinutes on ProjectTelescopeAssignments) onto
    // the telescope itself (EndOfNightBehaviour / EndOfNightGraceMinutes on
    // Telescopes).
    [DbContext(typeof(IxvoRiaDbContext))]
    [Migration("20260907111439_AddTelescopeEndOfNightBehaviour")]
    public partial class AddTelescopeEndOfNightBehaviour : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default fills every existing telescope row so the non-null column can be added;
            // the later UPDATE overrides it with Park where needed.
            migrationBuilder.AddColumn<string>(
                name: "EndOfNightBehaviour",
                table: "Telescopes",
                type: "TEXT",
                maxLength: 20,
                nullable: false,
                defaultValue: "StayInPlace");

            // Telescopes with no assignments keep this value of 15, because the grace-period
            // UPDATE below only touches telescopes that have assignments.
            migrationBuilder.AddColumn<int>(
                name: "EndOfNightGraceMinutes",
                table: "Telescopes",
                type: "INTEGER",
                nullable: false,
                defaultValue: 15);

            // Per-telescope data translation from the old assignment policies.
            // ParkAndWarm maps to Park; the grace period takes the largest
            // value among the telescope's assignments.
            migrationBuilder.Sql(
                """
                UPDATE "Telescopes" SET "EndOfNightBehaviour" = 'Park'
                WHERE EXISTS (
                    SELECT 1 FROM "ProjectTelescopeAssignments" a
                    WHERE a."TelescopeId" = "Telescopes"."Id"
                      AND a."IdlePolicy" = 'ParkAndWarm');
                """);
            // A telescope with assignments whose grace minutes are 10 and 30 gets 30. The WHERE
            // EXISTS skips telescopes with no assignments, since MAX over no rows yields NULL,
            // which the non-null column would reject.
            migrationBuilder.Sql(
                """
                UPDATE "Telescopes" SET "EndOfNightGraceMinutes" = (
                    SELECT MAX(a."IdleGraceMinutes") FROM "ProjectTelescopeAssignments" a
                    WHERE a."TelescopeId" = "Telescopes"."Id")
                WHERE EXISTS (
                    SELECT 1 FROM "ProjectTelescopeAssignments" a
                    WHERE a."TelescopeId" = "Telescopes"."Id");
                """);

            // This is added only after the copy. The old check used the same 0–720 range, so a
            // maximum of in-range values also passes.
            migrationBuilder.AddCheckConstraint(
                name: "CK_Telescopes_EndOfNightGraceMinutes",
                table: "Telescopes",
                sql: "\"EndOfNightGraceMinutes\" >= 0 AND \"EndOfNightGraceMinutes\" <= 720");

            // The check references IdleGraceMinutes, so it is dropped before that column.
            migrationBuilder.DropCheckConstraint(
                name: "CK_ProjectTelescopeAssignments_IdleGraceMinutes",
                table: "ProjectTelescopeAssignments");

            migrationBuilder.DropColumn(
                name: "IdleGraceMinutes",
                table: "ProjectTelescopeAssignments");

            migrationBuilder.DropColumn(
                name: "IdlePolicy",
                table: "ProjectTelescopeAssignments");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped before EndOfNightGraceMinutes, the column it references.
            migrationBuilder.DropCheckConstraint(
                name: "CK_Telescopes_EndOfNightGraceMinutes",
                table: "Telescopes");

            migrationBuilder.DropColumn(
                name: "EndOfNightBehaviour",
                table: "Telescopes");

            migrationBuilder.DropColumn(
                name: "EndOfNightGraceMinutes",
                table: "Telescopes");

            // Every assignment row gets 15 and KeepReady here, whatever its telescope's
            // end-of-night settings were.
            migrationBuilder.AddColumn<int>(
                name: "IdleGraceMinutes",
                table: "ProjectTelescopeAssignments",
                type: "INTEGER",
                nullable: false,
                defaultValue: 15);

            migrationBuilder.AddColumn<string>(
                name: "IdlePolicy",
                table: "ProjectTelescopeAssignments",
                type: "TEXT",
                maxLength: 20,
                nullable: false,
                defaultValue: "KeepReady");

            // Restores the same 0–720 range; the default of 15 satisfies it for existing rows.
            migrationBuilder.AddCheckConstraint(
                name: "CK_ProjectTelescopeAssignments_IdleGraceMinutes",
                table: "ProjectTelescopeAssignments",
                sql: "\"IdleGraceMinutes\" >= 0 AND \"IdleGraceMinutes\" <= 720");
        }
    }
}
