using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using IxvoRia.Api.Data;

#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(IxvoRiaDbContext))]
    [Migration("20260827232347_AddProjectAutofocusCadence")]
    public partial class AddProjectAutofocusCadence : Migration
    {
    }
}
