using IxvoRia.Api.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    public partial class AddImagingProjects : Migration
    {
    }
}
