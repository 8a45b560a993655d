/*
 * Entity Framework Core migration that adds nullable camera-rotation columns to the Telescopes,
 * Photos and PhotoMetadata tables and indexes the new Photos column. Down drops the same index and
 * columns, undoing Up.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddCameraRotationTracking : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The capture time is stored as a string in a TEXT column, not as a date type.
            migrationBuilder.AddColumn<string>(
                name: "CameraRotationCapturedAt",
                table: "Telescopes",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<double>(
                name: "CameraRotationDegrees",
                table: "Telescopes",
                type: "REAL",
                nullable: true);

            // The Guid goes into a TEXT column, and no foreign key is declared, so the database
            // does not check it against Photos.
            migrationBuilder.AddColumn<Guid>(
                name: "CameraRotationPhotoId",
                table: "Telescopes",
                type: "TEXT",
                nullable: true);

            // The index created at the end of Up is built on this column.
            migrationBuilder.AddColumn<Guid>(
                name: "CameraRotationValidationTaskId",
                table: "Photos",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<double>(
                name: "CameraRotationDegrees",
                table: "PhotoMetadata",
                type: "REAL",
                nullable: true);

            // Lets queries filter Photos by this task id without scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_Photos_CameraRotationValidationTaskId",
                table: "Photos",
                column: "CameraRotationValidationTaskId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is dropped first because it depends on a column removed further down.
            migrationBuilder.DropIndex(
                name: "IX_Photos_CameraRotationValidationTaskId",
                table: "Photos");

            // Dropping a column discards any values stored in it, so rolling back loses recorded
            // rotation data.
            migrationBuilder.DropColumn(
                name: "CameraRotationCapturedAt",
                table: "Telescopes");

            migrationBuilder.DropColumn(
                name: "CameraRotationDegrees",
                table: "Telescopes");

            migrationBuilder.DropColumn(
                name: "CameraRotationPhotoId",
                table: "Telescopes");

            migrationBuilder.DropColumn(
                name: "CameraRotationValidationTaskId",
                table: "Photos");

            migrationBuilder.DropColumn(
                name: "CameraRotationDegrees",
                table: "PhotoMetadata");
        }
    }
}
