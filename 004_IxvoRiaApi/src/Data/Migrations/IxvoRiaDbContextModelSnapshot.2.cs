using Microsoft.EntityFrameworkCore.Infrastructure;

namespace IxvoRia.Api.Data.Migrations;

internal partial class IxvoRiaDbContextModelSnapshot : ModelSnapshot
{
}
