using IxvoRia.Api.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(IxvoRiaDbContext))]
[Migration("20260828112739_AddSequenceWatchers")]
public partial class AddSequenceWatchers : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
    }
}
