using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations;

/// <inheritdoc />
public partial class DropTelescopeEndOfNightBehaviour : Migration
{
}
