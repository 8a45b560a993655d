/*
 * Rolls back the sequence-definition schema by dropping five tables; EF Core runs Down when this
 * migration is reverted.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace IxvoRia.Api.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddSequenceDefinition : Migration
    {

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables are dropped one at a time in this fixed order, starting with item bindings.
            migrationBuilder.DropTable(
                name: "SequenceItemBindings");

            migrationBuilder.DropTable(
                name: "SequenceLinks");

            migrationBuilder.DropTable(
                name: "SequenceItems");

            migrationBuilder.DropTable(
                name: "SequenceVariables");

            // Sequences is dropped last, after the four tables named for its parts.
            migrationBuilder.DropTable(
                name: "Sequences");
        }
    }
}
