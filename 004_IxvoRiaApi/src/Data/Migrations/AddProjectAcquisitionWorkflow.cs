/*
 * Links each ProjectTelescopeAssignments row to an optional Sequences row by adding a nullable
 * column, indexing it, and enforcing it with a foreign key. Down undoes these steps in the
 * opposite order.
 */
using System;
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
            // The column is nullable, so existing assignments take null and keep no sequence; the
            // SetNull rule below also needs a nullable column.
            migrationBuilder.AddColumn<Guid>(
                name: "AcquisitionSequenceId",
                table: "ProjectTelescopeAssignments",
                type: "TEXT",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_ProjectTelescopeAssignments_AcquisitionSequenceId",
                table: "ProjectTelescopeAssignments",
                column: "AcquisitionSequenceId");

            // Deleting a sequence sets this column to null on its assignments rather than deleting
            // those assignment rows.
            migrationBuilder.AddForeignKey(
                name: "FK_ProjectTelescopeAssignments_Sequences_AcquisitionSequenceId",
                table: "ProjectTelescopeAssignments",
                column: "AcquisitionSequenceId",
                principalTable: "Sequences",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The key is dropped first, then the index, then the column they both cover.
            migrationBuilder.DropForeignKey(
                name: "FK_ProjectTelescopeAssignments_Sequences_AcquisitionSequenceId",
                table: "ProjectTelescopeAssignments");

            migrationBuilder.DropIndex(
                name: "IX_ProjectTelescopeAssignments_AcquisitionSequenceId",
                table: "ProjectTelescopeAssignments");

            migrationBuilder.DropColumn(
                name: "AcquisitionSequenceId",
                table: "ProjectTelescopeAssignments");
        }
    }
}
