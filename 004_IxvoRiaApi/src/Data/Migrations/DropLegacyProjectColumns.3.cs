using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations;

[DbContext(typeof(IxvoRiaDbContext))]
[Migration("20260909151717_DropLegacyProjectColumns")]
public partial class DropLegacyProjectColumns : Migration
{
}
