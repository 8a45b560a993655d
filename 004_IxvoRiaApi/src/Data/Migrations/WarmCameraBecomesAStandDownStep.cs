/*
 * An Entity Framework Core migration that edits procedure rows through raw SQL using SQLite's JSON
 * functions. Up works only on telescopes whose controller Type is 'Nina'. It first appends
 * WarmCamera to their existing StandDown steps, then inserts a default StandDown row for those
 * that have none. Each statement has a NOT EXISTS guard, so a second run changes nothing. Down
 * edits steps across the whole table and leaves the inserted rows in place.
 */
using IxvoRia.Api.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    [DbContext(typeof(IxvoRiaDbContext))]
    [Migration("20261006085105_WarmCameraBecomesAStandDownStep")]
    public partial class WarmCameraBecomesAStandDownStep : Migration
    {
        /// <summary>
        /// '$.steps[#]' appends at the array's end, so ["StayInPlace"] becomes
        /// ["StayInPlace","WarmCamera"]; rows with invalid JSON, or whose steps is not an array,
        /// are left untouched. In the insert, strftime with %f yields seconds to three decimals,
        /// and the appended '0000+00:00' pads this to seven fractional digits plus a UTC offset. A
        /// telescope whose Id is already used as a procedure Id is skipped and stays without a
        /// StandDown row.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing StandDown procedures of NINA telescopes get WarmCamera
            // appended to their steps, unless they already contain it.
            migrationBuilder.Sql(
                """
                UPDATE "TelescopeProcedures"
                SET "StepsJson" = json_insert("StepsJson", '$.steps[#]', 'WarmCamera')
                WHERE "Event" = 'StandDown'
                  AND json_valid("StepsJson")
                  AND json_type("StepsJson", '$.steps') = 'array'
                  AND NOT EXISTS (
                      SELECT 1 FROM json_each("TelescopeProcedures"."StepsJson", '$.steps')
                      WHERE value = 'WarmCamera')
                  AND EXISTS (
                      SELECT 1 FROM "Telescopes" t
                      JOIN "TelescopeControllers" c ON c."Id" = t."TelescopeControllerId"
                      WHERE t."Id" = "TelescopeProcedures"."TelescopeId" AND c."Type" = 'Nina');
                """);

            // NINA telescopes without any StandDown row get the whole default,
            // policy included (StayInPlace → WarmCamera, DoNotAuthorize),
            // stored under the telescope's own Id unless that Id is taken.
            migrationBuilder.Sql(
                """
                INSERT INTO "TelescopeProcedures"
                    ("Id", "TelescopeId", "Event", "Mode", "StepsJson", "SequenceId",
                     "FailurePolicy", "UpdatedAt")
                SELECT t."Id", t."Id", 'StandDown', 'Steps',
                       '{"version":1,"steps":["StayInPlace","WarmCamera"]}',
                       NULL, 'DoNotAuthorize',
                       strftime('%Y-%m-%dT%H:%M:%f', 'now') || '0000+00:00'
                FROM "Telescopes" t
                JOIN "TelescopeControllers" c ON c."Id" = t."TelescopeControllerId"
                WHERE c."Type" = 'Nina'
                  AND NOT EXISTS (
                      SELECT 1 FROM "TelescopeProcedures" p
                      WHERE p."TelescopeId" = t."Id" AND p."Event" = 'StandDown')
                  AND NOT EXISTS (
                      SELECT 1 FROM "TelescopeProcedures" p WHERE p."Id" = t."Id");
                """);
        }

        /// <summary>
        /// This update filters on neither Event nor controller type. The substr compares the first
        /// 13 characters, the length of 'SelectFilter:', so a step like 'SelectFilter:Red' is
        /// dropped. json() keeps the rebuilt list stored as an array instead of a quoted string.
        /// Rows inserted by Up remain and still hold StayInPlace.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback strips WarmCamera and every SelectFilter step from
            // the stored steps, keeping the order of the rest.
            migrationBuilder.Sql(
                """
                UPDATE "TelescopeProcedures"
                SET "StepsJson" = json_set("StepsJson", '$.steps', json((
                    SELECT json_group_array(value) FROM (
                        SELECT value
                        FROM json_each("TelescopeProcedures"."StepsJson", '$.steps')
                        WHERE value <> 'WarmCamera'
                          AND value <> 'SelectFilter'
                          AND substr(value, 1, 13) <> 'SelectFilter:'
                        ORDER BY key))))
                WHERE json_valid("StepsJson")
                  AND json_type("StepsJson", '$.steps') = 'array'
                  AND EXISTS (
                      SELECT 1 FROM json_each("TelescopeProcedures"."StepsJson", '$.steps')
                      WHERE value = 'WarmCamera'
                         OR value = 'SelectFilter'
                         OR substr(value, 1, 13) = 'SelectFilter:');
                """);
        }
    }
}
