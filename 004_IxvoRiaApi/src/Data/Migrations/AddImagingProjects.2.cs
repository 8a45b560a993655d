using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(IxvoRiaDbContext))]
    [Migration("20260827192042_AddImagingProjects")]
    public partial class AddImagingProjects : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "ProjectSessions",
                columns: table => new
                {
                    ProjectId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SessionId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key stops the same session being linked to a project twice. A
                    // duplicate insert fails instead of adding a second row.
                    table.PrimaryKey("PK_ProjectSessions", x => new { x.ProjectId, x.SessionId });
                    // Restrict means a project or session still listed here cannot be deleted.
                    // These link rows have to be removed first.
                    table.ForeignKey(
                        name: "FK_ProjectSessions_ImagingProjects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "ImagingProjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_ProjectSessions_Sessions_SessionId",
                        column: x => x.SessionId,
                        principalTable: "Sessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each row holds one channel goal's frame counts within one execution, keyed by the
            // pair.
            migrationBuilder.CreateTable(
                name: "ProjectExecutionGoals",
                columns: table => new
                {
                    ExecutionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    GoalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PlannedFrames = table.Column<int>(type: "INTEGER", nullable: false),
                    CapturedFrames = table.Column<int>(type: "INTEGER", nullable: false),
                    ReleasedFrames = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProjectExecutionGoals", x => new { x.ExecutionId, x.GoalId });
                    // Captured plus released may never exceed planned, so a goal with
                    // PlannedFrames 10 and CapturedFrames 6 can release at most 4. Updates that
                    // move frames between the two counts must lower one before raising the other,
                    // or an intermediate row fails this check.
                    table.CheckConstraint("CK_ProjectExecutionGoals_AccountedFrames", "\"CapturedFrames\" + \"ReleasedFrames\" <= \"PlannedFrames\"");
                    table.CheckConstraint("CK_ProjectExecutionGoals_CapturedFrames", "\"CapturedFrames\" >= 0 AND \"CapturedFrames\" <= \"PlannedFrames\"");
                    // A goal row needs at least one planned frame. With zero planned frames there
                    // is nothing to capture, so such a row is rejected rather than stored.
                    table.CheckConstraint("CK_ProjectExecutionGoals_PlannedFrames", "\"PlannedFrames\" > 0");
                    table.CheckConstraint("CK_ProjectExecutionGoals_ReleasedFrames", "\"ReleasedFrames\" >= 0 AND \"ReleasedFrames\" <= \"PlannedFrames\"");
                    // A channel goal that any execution still references cannot be deleted.
                    table.ForeignKey(
                        name: "FK_ProjectExecutionGoals_ProjectChannelGoals_GoalId",
                        column: x => x.GoalId,
                        principalTable: "ProjectChannelGoals",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Deleting an execution cascades to its goal rows, so no counts outlive it.
                    table.ForeignKey(
                        name: "FK_ProjectExecutionGoals_ProjectExecutions_ExecutionId",
                        column: x => x.ExecutionId,
                        principalTable: "ProjectExecutions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
