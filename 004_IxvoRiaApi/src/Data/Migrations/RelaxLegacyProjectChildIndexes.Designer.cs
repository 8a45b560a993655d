using IxvoRia.Api.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    public partial class RelaxLegacyProjectChildIndexes : Migration
    {
    }
}
