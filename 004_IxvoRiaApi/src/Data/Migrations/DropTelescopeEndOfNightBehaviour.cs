#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace IxvoRia.Api.Data.Migrations;

/// <inheritdoc />
public partial class DropTelescopeEndOfNightBehaviour : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Data migration: fold each telescope's standalone end-of-night setting into a generated
        // "Stand down" procedure before the column goes away. Only StayInPlace never needed one.
        // Idempotent via the NOT EXISTS guard, so re-running the migration can't double-add.
        migrationBuilder.Sql("""
            INSERT INTO "TelescopeProcedures"
                ("Id", "TelescopeId", "Event", "Mode", "StepsJson", "SequenceId",
                 "FailurePolicy", "UpdatedAt")
            SELECT t."Id", t."Id", 'StandDown', 'Steps',
                   '{"version":1,"steps":["' || t."EndOfNightBehaviour" || '"]}',
                   NULL, 'DoNotAuthorize',
                   strftime('%Y-%m-%dT%H:%M:%f', 'now') || '0000+00:00'
            FROM "Telescopes" t
            WHERE t."EndOfNightBehaviour" <> 'StayInPlace'
              AND NOT EXISTS (
                  SELECT 1 FROM "TelescopeProcedures" p
                  WHERE p."TelescopeId" = t."Id" AND p."Event" = 'StandDown');
            """);

        // The column can only be dropped after the INSERT above, because that statement reads
        // EndOfNightBehaviour to build each procedure's StepsJson.
        migrationBuilder.DropColumn(
            name: "EndOfNightBehaviour",
            table: "Telescopes");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The column is non-nullable, so existing rows need a default. StayInPlace matches
        // telescopes that never received a generated StandDown procedure, and the updates below
        // overwrite only the rest.
        migrationBuilder.AddColumn<string>(
            name: "EndOfNightBehaviour",
            table: "Telescopes",
            type: "TEXT",
            maxLength: 20,
            nullable: false,
            defaultValue: "StayInPlace");

        // Reconstruct from the migrated shape. Not a full inverse — a telescope without a
        // StandDown procedure keeps the default.
        migrationBuilder.Sql("""
            UPDATE "Telescopes" SET "EndOfNightBehaviour" = 'GoHome'
            WHERE EXISTS (
                SELECT 1 FROM "TelescopeProcedures" p
                WHERE p."TelescopeId" = "Telescopes"."Id"
                  AND p."Event" = 'StandDown'
                  AND instr(p."StepsJson", '"GoHome"') > 0);
            """);
        // This runs after the GoHome update, so a StandDown procedure whose StepsJson contains
        // both "GoHome" and "Park" ends up as Park. instr matches the quoted name anywhere in
        // StepsJson, so steps edited or added after Up still count.
        migrationBuilder.Sql("""
            UPDATE "Telescopes" SET "EndOfNightBehaviour" = 'Park'
            WHERE EXISTS (
                SELECT 1 FROM "TelescopeProcedures" p
                WHERE p."TelescopeId" = "Telescopes"."Id"
                  AND p."Event" = 'StandDown'
                  AND instr(p."StepsJson", '"Park"') > 0);
            """);
    }
}
