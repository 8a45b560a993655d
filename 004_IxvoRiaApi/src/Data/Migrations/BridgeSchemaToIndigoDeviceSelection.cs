/*
 * Adds a task lane, a theme mode, a telescope site, a share flag and a photo's sequence step run,
 * plus a non-unique index on that step column. All the new columns are nullable except the flag,
 * which defaults to false, so existing rows need no backfill. Down drops the index first, then
 * every added column.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    /// <summary>
    /// Adds the columns that AddIndigoDeviceSelection's model has and no earlier migration adds:
    /// the task lane, theme mode, telescope site, the SMB share flag and the photo's sequence step.
    /// </summary>
    [DbContext(typeof(IxvoRiaDbContext))]
    [Migration("20260805000000_BridgeSchemaToIndigoDeviceSelection")]
    public partial class BridgeSchemaToIndigoDeviceSelection : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with a 40-character limit; existing tasks keep no lane.
            migrationBuilder.AddColumn<string>(
                name: "Lane",
                table: "WorkTasks",
                type: "TEXT",
                maxLength: 40,
                nullable: true);


            migrationBuilder.AddColumn<string>(
                name: "ThemeMode",
                table: "UserSettings",
                type: "TEXT",
                nullable: true);


            // Latitude and longitude are separate nullable columns with no constraint pairing
            // them, so one may be set without the other.
            migrationBuilder.AddColumn<double>(
                name: "SiteLatitude",
                table: "Telescopes",
                type: "REAL",
                nullable: true);


            migrationBuilder.AddColumn<double>(
                name: "SiteLongitude",
                table: "Telescopes",
                type: "REAL",
                nullable: true);


            // SQLite has no boolean type, so the flag is an INTEGER; existing controllers start as
            // false.
            migrationBuilder.AddColumn<bool>(
                name: "SmbShareConfigured",
                table: "TelescopeControllers",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);


            // Only a column and an index are added here: no foreign key ties it to a step run
            // table.
            migrationBuilder.AddColumn<Guid>(
                name: "SequenceStepRunId",
                table: "Photos",
                type: "TEXT",
                nullable: true);


            // Non-unique, so any number of photos may share one step run, and photos without a
            // step stay null.
            migrationBuilder.CreateIndex(
                name: "IX_Photos_SequenceStepRunId",
                table: "Photos",
                column: "SequenceStepRunId");

        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index on SequenceStepRunId must be gone before that column can be dropped.
            migrationBuilder.DropIndex(
                name: "IX_Photos_SequenceStepRunId",
                table: "Photos");


            migrationBuilder.DropColumn(
                name: "Lane",
                table: "WorkTasks");


            migrationBuilder.DropColumn(
                name: "ThemeMode",
                table: "UserSettings");


            migrationBuilder.DropColumn(
                name: "SiteLatitude",
                table: "Telescopes");


            migrationBuilder.DropColumn(
                name: "SiteLongitude",
                table: "Telescopes");


            migrationBuilder.DropColumn(
                name: "SmbShareConfigured",
                table: "TelescopeControllers");


            migrationBuilder.DropColumn(
                name: "SequenceStepRunId",
                table: "Photos");
        }
    }
}
