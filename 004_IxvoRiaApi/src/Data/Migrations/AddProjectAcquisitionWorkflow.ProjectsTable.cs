/*
 * Adds eight nullable TEXT columns to the Projects table in the migration's Up step. Because every
 * new column allows null, rows that already exist stay valid and hold null in each new column, so
 * no default value or data backfill is needed.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(IxvoRiaDbContext))]
    [Migration("20260828101821_AddProjectAcquisitionWorkflow")]
    public partial class AddProjectAcquisitionWorkflow : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each AddColumn call targets the same Projects table, so this migration changes no
            // other table.
            migrationBuilder.AddColumn<string>(
                name: "ActiveSessionType",
                table: "Projects",
                type: "TEXT",
                nullable: true);

            // Like FramingJson and TargetJson, this column is plain nullable TEXT, so the schema
            // enforces no format on what is stored in it.
            migrationBuilder.AddColumn<string>(
                name: "ExposurePlanJson",
                table: "Projects",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "FramingJson",
                table: "Projects",
                type: "TEXT",
                nullable: true);

            // ObjectId and TargetId are added as plain strings, with no foreign key, index or
            // uniqueness constraint created for them.
            migrationBuilder.AddColumn<string>(
                name: "ObjectId",
                table: "Projects",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TargetId",
                table: "Projects",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TargetType",
                table: "Projects",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TargetKind",
                table: "Projects",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TargetJson",
                table: "Projects",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
