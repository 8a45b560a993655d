using Microsoft.EntityFrameworkCore.Migrations;
namespace IxvoRia.Api.Data.Migrations;
[global::Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(global::IxvoRia.Api.Data.IxvoRiaDbContext))]
[global::Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute("20260902062230_AddProjectCameraRotationConstraint")]
public partial class AddProjectCameraRotationConstraint : global::Microsoft.EntityFrameworkCore.Migrations.Migration
{
}
