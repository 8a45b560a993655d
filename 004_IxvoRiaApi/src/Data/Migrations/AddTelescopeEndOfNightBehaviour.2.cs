using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(IxvoRiaDbContext))]
[Migration("20260907111439_AddTelescopeEndOfNightBehaviour")]
public partial class AddTelescopeEndOfNightBehaviour : Migration
{
}
