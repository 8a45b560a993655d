/*
 * Schema migration that adds two non-nullable integer columns, SunriseOffsetMinutes and
 * SunsetOffsetMinutes, to ProjectTargets, and drops them again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(IxvoRiaDbContext))]
    [Migration("20261001175425_AddObservingWindowOffsets")]
    public partial class AddObservingWindowOffsets : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A non-nullable column needs a value for rows that already exist, so defaultValue 0
            // gives each existing target a zero offset.
            migrationBuilder.AddColumn<int>(
                name: "SunriseOffsetMinutes",
                table: "ProjectTargets",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Uses the same zero default, so existing rows end up with both offsets at 0.
            migrationBuilder.AddColumn<int>(
                name: "SunsetOffsetMinutes",
                table: "ProjectTargets",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any offsets stored in these columns.
            migrationBuilder.DropColumn(
                name: "SunriseOffsetMinutes",
                table: "ProjectTargets");

            migrationBuilder.DropColumn(
                name: "SunsetOffsetMinutes",
                table: "ProjectTargets");
        }
    }
}
