/*
 * Adds a required DefinitionUpdatedAt text column to ImagingProjects and seeds it from each row's
 * UpdatedAt; rolling back drops the column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace IxvoRia.Api.Data.Migrations
{
	[DbContext(typeof(IxvoRiaDbContext))]
	[Migration("20260902095109_SeparateProjectDefinitionRevision")]
	/// <inheritdoc />
	public partial class SeparateProjectDefinitionRevision : Migration
	{
		/// <inheritdoc />
		protected override void Up(MigrationBuilder migrationBuilder)
		{
			// The empty default only satisfies NOT NULL for existing rows until the next step
			// overwrites it.
			migrationBuilder.AddColumn<string>(name: "DefinitionUpdatedAt", table: "ImagingProjects", type: "TEXT", nullable: false, defaultValue: "");
			// Must follow AddColumn so the column exists; existing rows start with
			// DefinitionUpdatedAt equal to UpdatedAt.
			migrationBuilder.Sql("UPDATE ImagingProjects SET DefinitionUpdatedAt = UpdatedAt;");
		}
		/// <inheritdoc />
		protected override void Down(MigrationBuilder migrationBuilder)
		{
			// Rollback discards these values; UpdatedAt is left as it was.
			migrationBuilder.DropColumn(name: "DefinitionUpdatedAt", table: "ImagingProjects");
		}
	}
}
