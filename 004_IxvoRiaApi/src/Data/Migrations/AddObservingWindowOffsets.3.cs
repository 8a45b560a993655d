using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(IxvoRiaDbContext))]
    [Migration("20261001175425_AddObservingWindowOffsets")]
    public partial class AddObservingWindowOffsets : Migration
    {
    }
}
