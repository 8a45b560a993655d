/*
 * An Entity Framework Core migration that adds a nullable text column,
 * LastTelescopeFrameObservedAt, to TelescopeControllers when applied, and removes it when rolled
 * back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    [DbContext(typeof(IxvoRiaDbContext))]
    [Migration("20261001220321_ConfirmTelescopeOnlineScope")]
    public partial class ConfirmTelescopeOnlineScope : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing rows need no default and stay null until a value
            // is written.
            migrationBuilder.AddColumn<string>(
                name: "LastTelescopeFrameObservedAt",
                table: "TelescopeControllers",
                type: "TEXT",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any values already stored in this column.
            migrationBuilder.DropColumn(
                name: "LastTelescopeFrameObservedAt",
                table: "TelescopeControllers");
        }
    }
}
