using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace IxvoRia.Api.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(IxvoRiaDbContext))]
[Migration("20260804120000_AddSequenceRuntime")]
public partial class AddSequenceRuntime : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // SequenceStepRuns is dropped first; if it holds a foreign key to SequenceInstances,
        // dropping the parent first would fail.
        migrationBuilder.DropTable(
            name: "SequenceStepRuns");

        // Removed only after its dependent step-run table is gone.
        migrationBuilder.DropTable(
            name: "SequenceInstances");
    }
}
