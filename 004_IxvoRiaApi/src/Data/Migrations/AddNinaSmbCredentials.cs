/*
 * Adds three columns to TelescopeControllers for SMB access and removes them on rollback. Up adds
 * a nullable password, a nullable username and a required write-access flag stored as INTEGER.
 * Down drops the same three columns.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddNinaSmbCredentials : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so controllers that already exist keep null credentials until they are
            // set.
            migrationBuilder.AddColumn<string>(
                name: "SmbPassword",
                table: "TelescopeControllers",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SmbUsername",
                table: "TelescopeControllers",
                type: "TEXT",
                nullable: true);

            // The default of false fills rows that already exist, so the non-null column can be
            // added to a table that has data.
            migrationBuilder.AddColumn<bool>(
                name: "SmbWriteAccess",
                table: "TelescopeControllers",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any credentials and flags stored in these columns.
            migrationBuilder.DropColumn(
                name: "SmbPassword",
                table: "TelescopeControllers");

            migrationBuilder.DropColumn(
                name: "SmbUsername",
                table: "TelescopeControllers");

            migrationBuilder.DropColumn(
                name: "SmbWriteAccess",
                table: "TelescopeControllers");
        }
    }
}
