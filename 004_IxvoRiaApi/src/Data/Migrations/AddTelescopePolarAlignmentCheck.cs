/*
 * Adds six columns to the Telescopes table and removes them again. Entity Framework Core runs Up
 * when applying the migration and Down when reverting it, and the two methods mirror each other
 * column by column. The nullable columns start empty on existing rows, while the two non-nullable
 * ones are filled from their defaults.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(IxvoRiaDbContext))]
    [Migration("20261004125519_AddTelescopePolarAlignmentCheck")]
    public partial class AddTelescopePolarAlignmentCheck : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The Guid is stored in a TEXT column and allowed to be null, so existing telescopes
            // get no value.
            migrationBuilder.AddColumn<Guid>(
                name: "AutomaticGetReadyInstanceId",
                table: "Telescopes",
                type: "TEXT",
                nullable: true);

            // The column is non-nullable, so the default of 16 fills it on every existing row;
            // without a default, those rows would have no value for it.
            migrationBuilder.AddColumn<int>(
                name: "PolarAlignmentCheckIntervalHours",
                table: "Telescopes",
                type: "INTEGER",
                nullable: false,
                defaultValue: 16);

            // The value is kept as a string in a TEXT column and is null until something writes
            // it.
            migrationBuilder.AddColumn<string>(
                name: "PolarAlignmentCheckedAt",
                table: "Telescopes",
                type: "TEXT",
                nullable: true);

            // The REAL column stays null on rows that have no measured value.
            migrationBuilder.AddColumn<double>(
                name: "PolarAlignmentErrorArcminutes",
                table: "Telescopes",
                type: "REAL",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PolarAlignmentMeasuredAt",
                table: "Telescopes",
                type: "TEXT",
                nullable: true);

            // The column is non-nullable, so existing rows receive the 1.0 default.
            migrationBuilder.AddColumn<double>(
                name: "PolarAlignmentToleranceArcminutes",
                table: "Telescopes",
                type: "REAL",
                nullable: false,
                defaultValue: 1.0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns reverses Up and discards any data stored in them.
            migrationBuilder.DropColumn(
                name: "AutomaticGetReadyInstanceId",
                table: "Telescopes");

            migrationBuilder.DropColumn(
                name: "PolarAlignmentCheckIntervalHours",
                table: "Telescopes");

            migrationBuilder.DropColumn(
                name: "PolarAlignmentCheckedAt",
                table: "Telescopes");

            migrationBuilder.DropColumn(
                name: "PolarAlignmentErrorArcminutes",
                table: "Telescopes");

            migrationBuilder.DropColumn(
                name: "PolarAlignmentMeasuredAt",
                table: "Telescopes");

            migrationBuilder.DropColumn(
                name: "PolarAlignmentToleranceArcminutes",
                table: "Telescopes");
        }
    }
}
