/*
 * An Entity Framework Core migration on the ImagingProjects table. Up raises the MosaicRows
 * default from 1 to 2, adds a nullable RequiredCameraRotationDegrees column and copies
 * MosaicReferenceRotationDegrees into it. Down undoes both steps in reverse order.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    public partial class AddProjectCameraRotationConstraint : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only the default changes, so existing rows keep their stored MosaicRows value.
            migrationBuilder.AlterColumn<int>(
                name: "MosaicRows",
                table: "ImagingProjects",
                type: "INTEGER",
                nullable: false,
                defaultValue: 2,
                oldClrType: typeof(int),
                oldType: "INTEGER",
                oldDefaultValue: 1);

            // Nullable, so existing rows can take the column without a value.
            migrationBuilder.AddColumn<double>(
                name: "RequiredCameraRotationDegrees",
                table: "ImagingProjects",
                type: "REAL",
                nullable: true);

            // Must run after AddColumn. A reference of 12.5 is copied as 12.5, and rows with a
            // null reference stay null.
            migrationBuilder.Sql(
                """
                UPDATE "ImagingProjects"
                SET "RequiredCameraRotationDegrees" = "MosaicReferenceRotationDegrees"
                WHERE "MosaicReferenceRotationDegrees" IS NOT NULL;
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any values held in it.
            migrationBuilder.DropColumn(
                name: "RequiredCameraRotationDegrees",
                table: "ImagingProjects");

            migrationBuilder.AlterColumn<int>(
                name: "MosaicRows",
                table: "ImagingProjects",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1,
                oldClrType: typeof(int),
                oldType: "INTEGER",
                oldDefaultValue: 2);
        }
    }
}
