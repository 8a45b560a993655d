/*
 * Creates the tables for imaging projects in one forward step. It builds a project table, its
 * per-channel frame goals, per-project constraint settings, per-telescope assignments, execution
 * runs with their capture intents, frame assessments and per-goal counters, and a link table to
 * sessions, then ties SequenceInstances to executions. Tables are created parent first, because
 * each CreateTable declares its foreign keys inline and they can only name tables that already
 * exist. The SpaceObjects, Channels, Telescopes, Sessions and SequenceInstances tables must exist
 * before this runs. Guids and timestamps are stored as TEXT, flags as INTEGER, and check
 * constraints and unique indexes make the database reject out-of-range or duplicate rows whatever
 * code writes them.
 */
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
            // Root table that every other new table links to. Timestamps are TEXT strings, so any
            // SQL comparison or sort on them is a text comparison. CreatedAt and UpdatedAt must be
            // given on every insert, while ActivatedAt, CompletedAt and DeletedAt may stay null.
            migrationBuilder.CreateTable(
                name: "ImagingProjects",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SpaceObjectId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AcquisitionSettingsJson = table.Column<string>(type: "TEXT", nullable: false),
                    ActivatedAt = table.Column<string>(type: "TEXT", nullable: true),
                    CompletedAt = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<string>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    MaxEccentricity = table.Column<double>(type: "REAL", nullable: true),
                    MaxFwhmArcseconds = table.Column<double>(type: "REAL", nullable: true),
                    MinStarCount = table.Column<int>(type: "INTEGER", nullable: true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Priority = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    TargetDecDegrees = table.Column<double>(type: "REAL", nullable: false),
                    TargetEpoch = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    TargetRaHours = table.Column<double>(type: "REAL", nullable: false),
                    UpdatedAt = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Deleting a project row cascades to its goals, constraints and assignments.
                    // It is refused while any execution, frame assessment or session link points
                    // at the project. It is also refused when a cascaded goal or assignment is
                    // itself held by a restrict link, such as an execution on an assignment.
                    table.PrimaryKey("PK_ImagingProjects", x => x.Id);
                    // The check strings are raw SQL with double-quoted column names, so renaming a
                    // column means editing them by hand. The range is half-open: 0 and 0.95 pass,
                    // 1.0 fails, and null passes.
                    table.CheckConstraint("CK_ImagingProjects_MaxEccentricity", "\"MaxEccentricity\" IS NULL OR (\"MaxEccentricity\" >= 0 AND \"MaxEccentricity\" < 1)");
                    // The limit is strictly positive: 0 fails and 0.1 passes. Null passes, so the
                    // column can stay unset.
                    table.CheckConstraint("CK_ImagingProjects_MaxFwhmArcseconds", "\"MaxFwhmArcseconds\" IS NULL OR \"MaxFwhmArcseconds\" > 0");
                    // Zero is allowed here, unlike the FWHM limit. Only negative counts are
                    // rejected.
                    table.CheckConstraint("CK_ImagingProjects_MinStarCount", "\"MinStarCount\" IS NULL OR \"MinStarCount\" >= 0");
                    // Both ends are inclusive, so exactly -90 and 90 pass, while 90.5 or -91 fail.
                    table.CheckConstraint("CK_ImagingProjects_TargetDecDegrees", "\"TargetDecDegrees\" >= -90 AND \"TargetDecDegrees\" <= 90");
                    // The range is half-open: 23.999 passes and 24.0 fails. This way 0 h and 24 h,
                    // which name the same right ascension, cannot both be stored.
                    table.CheckConstraint("CK_ImagingProjects_TargetRaHours", "\"TargetRaHours\" >= 0 AND \"TargetRaHours\" < 24");
                    // Restrict means a SpaceObjects row cannot be deleted while any project,
                    // including one with IsDeleted set, still points at it.
                    table.ForeignKey(
                        name: "FK_ImagingProjects_SpaceObjects_SpaceObjectId",
                        column: x => x.SpaceObjectId,
                        principalTable: "SpaceObjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });


            // Holds one row per channel a project wants frames in, with exposure length, optional
            // gain and a frame target. IsEnabled gets a database default of true for inserts that
            // leave the column out.
            migrationBuilder.CreateTable(
                name: "ProjectChannelGoals",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ChannelId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProjectId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ExposureSeconds = table.Column<double>(type: "REAL", nullable: false),
                    Gain = table.Column<int>(type: "INTEGER", nullable: true),
                    IsEnabled = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    TargetFrames = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Goals are referenced by telescope channel configs (cascade), capture
                    // intents, frame assessments and execution goals (all restrict). So a goal
                    // that has been used in an execution cannot be removed.
                    table.PrimaryKey("PK_ProjectChannelGoals", x => x.Id);
                    // The exposure must be strictly positive, so 0.5 passes and 0 fails. No upper
                    // bound is set.
                    table.CheckConstraint("CK_ProjectChannelGoals_ExposureSeconds", "\"ExposureSeconds\" > 0");
                    // A goal must ask for at least one frame. A TargetFrames value of 0 fails.
                    table.CheckConstraint("CK_ProjectChannelGoals_TargetFrames", "\"TargetFrames\" > 0");
                    // A channel cannot be deleted while any goal in any project uses it.
                    table.ForeignKey(
                        name: "FK_ProjectChannelGoals_Channels_ChannelId",
                        column: x => x.ChannelId,
                        principalTable: "Channels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Removing the project removes its goals. That in turn removes their telescope
                    // channel configs, unless a restrict link on a goal makes the whole delete
                    // fail.
                    table.ForeignKey(
                        name: "FK_ProjectChannelGoals_ImagingProjects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "ImagingProjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });


            // Holds typed per-project settings, with the content in ConfigJson and the kind in
            // TypeId (at most 60 characters). Uniqueness of TypeId per project comes from an index
            // created further down.
            migrationBuilder.CreateTable(
                name: "ProjectConstraints",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProjectId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ConfigJson = table.Column<string>(type: "TEXT", nullable: false),
                    IsEnabled = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    TypeId = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false)
                },
                constraints: table =>
                {
                    // No other table references constraint rows, so deleting them is never
                    // blocked.
                    table.PrimaryKey("PK_ProjectConstraints", x => x.Id);
                    // These rows go with their project on delete.
                    table.ForeignKey(
                        name: "FK_ProjectConstraints_ImagingProjects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "ImagingProjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });


            // Holds the state for one project on one telescope: enable flag, idle policy and grace
            // period, failure counting and pause time, retry and evaluation times, and the last
            // eligibility result and quality overrides as JSON. IdleGraceMinutes defaults to 15 at
            // the database level.
            migrationBuilder.CreateTable(
                name: "ProjectTelescopeAssignments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProjectId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TelescopeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ActivatedAt = table.Column<string>(type: "TEXT", nullable: true),
                    AutomationTouchedRig = table.Column<bool>(type: "INTEGER", nullable: false),
                    ConsecutiveFailures = table.Column<int>(type: "INTEGER", nullable: false),
                    FailurePausedAt = table.Column<string>(type: "TEXT", nullable: true),
                    IdleGraceMinutes = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 15),
                    IdlePolicy = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    IsEnabled = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    LastEligibilityJson = table.Column<string>(type: "TEXT", nullable: true),
                    LastEvaluatedAt = table.Column<string>(type: "TEXT", nullable: true),
                    LastFailure = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    NextEvaluationAt = table.Column<string>(type: "TEXT", nullable: true),
                    QualityOverridesJson = table.Column<string>(type: "TEXT", nullable: true),
                    RetryNotBefore = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Assignments are referenced by executions (restrict) and by channel configs
                    // (cascade).
                    table.PrimaryKey("PK_ProjectTelescopeAssignments", x => x.Id);
                    // A failure counter decremented below zero makes the update fail.
                    table.CheckConstraint("CK_ProjectTelescopeAssignments_ConsecutiveFailures", "\"ConsecutiveFailures\" >= 0");
                    // The inclusive range is 0 to 720 minutes, i.e. up to 12 hours. The default 15
                    // passes, and 721 fails.
                    table.CheckConstraint("CK_ProjectTelescopeAssignments_IdleGraceMinutes", "\"IdleGraceMinutes\" >= 0 AND \"IdleGraceMinutes\" <= 720");
                    // This cascades from the project. An assignment that already has executions
                    // still blocks it, so such a project cannot be hard-deleted.
                    table.ForeignKey(
                        name: "FK_ProjectTelescopeAssignments_ImagingProjects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "ImagingProjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // A telescope cannot be deleted while any assignment points at it.
                    table.ForeignKey(
                        name: "FK_ProjectTelescopeAssignments_Telescopes_TelescopeId",
                        column: x => x.TelescopeId,
                        principalTable: "Telescopes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });


            // Created after ProjectTelescopeAssignments because it points at it. Each row carries
            // both AssignmentId and ProjectId, and no constraint checks that the ProjectId equals
            // the assignment's own project. Writers must set the two consistently.
            migrationBuilder.CreateTable(
                name: "ProjectExecutions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AssignmentId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProjectId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                    EndedAt = table.Column<string>(type: "TEXT", nullable: true),
                    ErrorMessage = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                    PlannedRequestJson = table.Column<string>(type: "TEXT", nullable: false),
                    StartedAt = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    StopReason = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    StopRequestedAt = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Deleting an execution cascades to its capture intents and execution goals
                    // and sets SequenceInstances.ProjectExecutionId to null. It is refused while a
                    // frame assessment points at it, either directly or through one of its
                    // intents.
                    table.PrimaryKey("PK_ProjectExecutions", x => x.Id);
                    // A project with any execution cannot be deleted.
                    table.ForeignKey(
                        name: "FK_ProjectExecutions_ImagingProjects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "ImagingProjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // An assignment with any execution cannot be deleted, and neither can its
                    // project through the cascade.
                    table.ForeignKey(
                        name: "FK_ProjectExecutions_ProjectTelescopeAssignments_AssignmentId",
                        column: x => x.AssignmentId,
                        principalTable: "ProjectTelescopeAssignments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });


            // Holds per-assignment, per-goal settings: an optional device filter name, optional
            // exposure and gain overrides, an enable flag and a selection mode up to 30
            // characters. Null overrides leave the goal's own values as the only ones stored.
            migrationBuilder.CreateTable(
                name: "ProjectTelescopeChannelConfigs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AssignmentId = table.Column<Guid>(type: "TEXT", nullable: false),
                    GoalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DeviceFilterName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    ExposureSecondsOverride = table.Column<double>(type: "REAL", nullable: true),
                    GainOverride = table.Column<int>(type: "INTEGER", nullable: true),
                    IsEnabled = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    SelectionMode = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false)
                },
                constraints: table =>
                {
                    // These rows are reached by cascade along two paths from a project, through
                    // its goals and through its assignments. Either path removes them.
                    table.PrimaryKey("PK_ProjectTelescopeChannelConfigs", x => x.Id);
                    // An override, when set, must be strictly positive. Null passes, so an unset
                    // override is always allowed.
                    table.CheckConstraint("CK_ProjectTelescopeChannelConfigs_ExposureSecondsOverride", "\"ExposureSecondsOverride\" IS NULL OR \"ExposureSecondsOverride\" > 0");
                    // Deleting a goal deletes its per-telescope configs.
                    table.ForeignKey(
                        name: "FK_ProjectTelescopeChannelConfigs_ProjectChannelGoals_GoalId",
                        column: x => x.GoalId,
                        principalTable: "ProjectChannelGoals",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting an assignment deletes its per-goal configs.
                    table.ForeignKey(
                        name: "FK_ProjectTelescopeChannelConfigs_ProjectTelescopeAssignments_AssignmentId",
                        column: x => x.AssignmentId,
                        principalTable: "ProjectTelescopeAssignments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });


            // Holds one row per planned capture within an execution, copying exposure, gain,
            // filter and target name at planning time, with a State string and timestamps for
            // arming, exposure end and matching. ChannelId, ControllerId, TelescopeId,
            // SequenceInstanceId, SequenceStepRunId and MatchedPhotoId are plain columns with no
            // foreign key. The database neither checks them nor clears them when the rows they
            // name are deleted.
            migrationBuilder.CreateTable(
                name: "ProjectCaptureIntents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ExecutionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    GoalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ArmedAt = table.Column<string>(type: "TEXT", nullable: true),
                    ChannelId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ControllerId = table.Column<Guid>(type: "TEXT", nullable: true),
                    DeviceFilterName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    ExposureCompletedAt = table.Column<string>(type: "TEXT", nullable: true),
                    ExposureSeconds = table.Column<double>(type: "REAL", nullable: false),
                    Gain = table.Column<int>(type: "INTEGER", nullable: true),
                    MatchUntil = table.Column<string>(type: "TEXT", nullable: true),
                    MatchedAt = table.Column<string>(type: "TEXT", nullable: true),
                    MatchedPhotoId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SequenceInstanceId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SequenceStepRunId = table.Column<Guid>(type: "TEXT", nullable: true),
                    State = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    TargetName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    TelescopeId = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Frame assessments point at intents with restrict. An intent that has been
                    // assessed cannot be deleted, and it blocks its execution's cascade.
                    table.PrimaryKey("PK_ProjectCaptureIntents", x => x.Id);
                    // Same strictly-positive rule as the goal's exposure, so a copied value of 0
                    // fails here too.
                    table.CheckConstraint("CK_ProjectCaptureIntents_ExposureSeconds", "\"ExposureSeconds\" > 0");
                    // A goal with any capture intent cannot be deleted.
                    table.ForeignKey(
                        name: "FK_ProjectCaptureIntents_ProjectChannelGoals_GoalId",
                        column: x => x.GoalId,
                        principalTable: "ProjectChannelGoals",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Intents are removed with their execution, unless an assessment holds one.
                    table.ForeignKey(
                        name: "FK_ProjectCaptureIntents_ProjectExecutions_ExecutionId",
                        column: x => x.ExecutionId,
                        principalTable: "ProjectExecutions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });


            // Holds one row per assessed photo: optional measured quality values (eccentricity,
            // FWHM in arcseconds and pixels, star count), a JSON list of reason codes, and three
            // required decision strings. The automatic decision, the manual override and the
            // effective decision are stored separately, so the effective one can be queried
            // without recomputing it.
            migrationBuilder.CreateTable(
                name: "ProjectFrameAssessments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CaptureIntentId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ExecutionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    GoalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProjectId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AutomaticDecision = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                    Eccentricity = table.Column<double>(type: "REAL", nullable: true),
                    EffectiveDecision = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    EvaluatedAt = table.Column<string>(type: "TEXT", nullable: true),
                    FwhmArcseconds = table.Column<double>(type: "REAL", nullable: true),
                    FwhmPixels = table.Column<double>(type: "REAL", nullable: true),
                    ManualOverride = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    PhotoId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ReasonCodesJson = table.Column<string>(type: "TEXT", nullable: false),
                    StarCount = table.Column<int>(type: "INTEGER", nullable: true),
                    UpdatedAt = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Nothing references assessments, but all four of their links are restrict.
                    // They are never removed by a cascade and must be deleted before the rows they
                    // point at.
                    table.PrimaryKey("PK_ProjectFrameAssessments", x => x.Id);
                    // A project with any assessment cannot be deleted.
                    table.ForeignKey(
                        name: "FK_ProjectFrameAssessments_ImagingProjects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "ImagingProjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Combined with the unique index on CaptureIntentId, each intent has at most
                    // one assessment.
                    table.ForeignKey(
                        name: "FK_ProjectFrameAssessments_ProjectCaptureIntents_CaptureIntentId",
                        column: x => x.CaptureIntentId,
                        principalTable: "ProjectCaptureIntents",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // A goal with any assessment cannot be deleted.
                    table.ForeignKey(
                        name: "FK_ProjectFrameAssessments_ProjectChannelGoals_GoalId",
                        column: x => x.GoalId,
                        principalTable: "ProjectChannelGoals",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // An execution with any assessment cannot be deleted, even though its intents
                    // and execution goals would otherwise cascade.
                    table.ForeignKey(
                        name: "FK_ProjectFrameAssessments_ProjectExecutions_ExecutionId",
                        column: x => x.ExecutionId,
                        principalTable: "ProjectExecutions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });


            // Link table between projects and sessions. It has no Id column; the pair itself is
            // the key.
            migrationBuilder.CreateTable(
                name: "ProjectSessions",
                columns: table => new
                {
                    ProjectId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SessionId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key rejects linking the same project and session twice.
                    // Because it leads with ProjectId, it also serves lookups by project.
                    table.PrimaryKey("PK_ProjectSessions", x => new { x.ProjectId, x.SessionId });
                    // A project linked to any session cannot be deleted until the link rows are
                    // removed.
                    table.ForeignKey(
                        name: "FK_ProjectSessions_ImagingProjects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "ImagingProjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // A session linked to any project cannot be deleted either.
                    table.ForeignKey(
                        name: "FK_ProjectSessions_Sessions_SessionId",
                        column: x => x.SessionId,
                        principalTable: "Sessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Holds frame counters per execution and goal. Planned is the number set for this
            // execution, and captured and released are counted against it.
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
                    // The composite key allows at most one counter row per goal in an execution.
                    table.PrimaryKey("PK_ProjectExecutionGoals", x => new { x.ExecutionId, x.GoalId });
                    // Captured plus released may never exceed planned. With planned 10, captured 7
                    // and released 3 the sum is 10 and passes. Raising released to 4 gives 11, and
                    // the update fails.
                    table.CheckConstraint("CK_ProjectExecutionGoals_AccountedFrames", "\"CapturedFrames\" + \"ReleasedFrames\" <= \"PlannedFrames\"");
                    // Also keeps captured from going negative. The upper bound is already implied
                    // by the sum check whenever released is non-negative.
                    table.CheckConstraint("CK_ProjectExecutionGoals_CapturedFrames", "\"CapturedFrames\" >= 0 AND \"CapturedFrames\" <= \"PlannedFrames\"");
                    // Every counter row must plan at least one frame, so a row with 0 planned
                    // frames cannot be inserted.
                    table.CheckConstraint("CK_ProjectExecutionGoals_PlannedFrames", "\"PlannedFrames\" > 0");
                    // Same bounds for released frames as for captured ones.
                    table.CheckConstraint("CK_ProjectExecutionGoals_ReleasedFrames", "\"ReleasedFrames\" >= 0 AND \"ReleasedFrames\" <= \"PlannedFrames\"");
                    // A goal with counter rows cannot be deleted.
                    table.ForeignKey(
                        name: "FK_ProjectExecutionGoals_ProjectChannelGoals_GoalId",
                        column: x => x.GoalId,
                        principalTable: "ProjectChannelGoals",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Counter rows are removed with their execution.
                    table.ForeignKey(
                        name: "FK_ProjectExecutionGoals_ProjectExecutions_ExecutionId",
                        column: x => x.ExecutionId,
                        principalTable: "ProjectExecutions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A non-null column added to a table that already has rows needs a default. Every
            // existing sequence instance gets Origin "User", and later inserts that omit it get
            // the same.
            migrationBuilder.AddColumn<string>(
                name: "Origin",
                table: "SequenceInstances",
                type: "TEXT",
                maxLength: 20,
                nullable: false,
                defaultValue: "User");


            // Nullable, so existing sequence instances get null and stay unlinked. Null is also
            // what SetNull writes when the linked execution is deleted.
            migrationBuilder.AddColumn<Guid>(
                name: "ProjectExecutionId",
                table: "SequenceInstances",
                type: "TEXT",
                nullable: true);


            // The filter leaves null rows out of the index, so any number of instances can be
            // unlinked while each execution has at most one instance. The filter is raw SQL with a
            // quoted column name.
            migrationBuilder.CreateIndex(
                name: "IX_SequenceInstances_ProjectExecutionId",
                table: "SequenceInstances",
                column: "ProjectExecutionId",
                unique: true,
                filter: "\"ProjectExecutionId\" IS NOT NULL");


            // Serves filtering projects by the IsDeleted flag.
            migrationBuilder.CreateIndex(
                name: "IX_ImagingProjects_IsDeleted",
                table: "ImagingProjects",
                column: "IsDeleted");


            // Serves lookups by space object, including the restrict check run when a SpaceObjects
            // row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_ImagingProjects_SpaceObjectId",
                table: "ImagingProjects",
                column: "SpaceObjectId");


            // Status leads the key, so this serves queries filtering on status and then using
            // priority. Queries on priority alone cannot seek on it.
            migrationBuilder.CreateIndex(
                name: "IX_ImagingProjects_Status_Priority",
                table: "ImagingProjects",
                columns: new[] { "Status", "Priority" });


            // Leads with ControllerId and then State. A MatchUntil range is indexed only after
            // both are fixed, and that comparison is between TEXT values.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectCaptureIntents_ControllerId_State_MatchUntil",
                table: "ProjectCaptureIntents",
                columns: new[] { "ControllerId", "State", "MatchUntil" });


            // Serves finding an execution's intents and the cascade delete from ProjectExecutions.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectCaptureIntents_ExecutionId",
                table: "ProjectCaptureIntents",
                column: "ExecutionId");


            // Serves the restrict check when a goal is deleted, and lookups of intents by goal.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectCaptureIntents_GoalId",
                table: "ProjectCaptureIntents",
                column: "GoalId");


            // Filtered like the sequence index: many intents may have no match, but a photo can be
            // matched to at most one intent.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectCaptureIntents_MatchedPhotoId",
                table: "ProjectCaptureIntents",
                column: "MatchedPhotoId",
                unique: true,
                filter: "\"MatchedPhotoId\" IS NOT NULL");


            // Serves looking up a telescope's intents in a given state.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectCaptureIntents_TelescopeId_State",
                table: "ProjectCaptureIntents",
                columns: new[] { "TelescopeId", "State" });


            // The unique index below leads with ProjectId, so lookups by ChannelId alone, such as
            // the restrict check on channel delete, need this separate index.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectChannelGoals_ChannelId",
                table: "ProjectChannelGoals",
                column: "ChannelId");


            // A project can have at most one goal per channel. A second goal for the same pair
            // fails on insert.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectChannelGoals_ProjectId_ChannelId",
                table: "ProjectChannelGoals",
                columns: new[] { "ProjectId", "ChannelId" },
                unique: true);


            // Not unique, so two goals of one project may share a SortOrder value. Their order
            // among each other is then not fixed by this column.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectChannelGoals_ProjectId_SortOrder",
                table: "ProjectChannelGoals",
                columns: new[] { "ProjectId", "SortOrder" });


            // Each constraint kind appears at most once per project, so adding a second of the
            // same TypeId fails.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectConstraints_ProjectId_TypeId",
                table: "ProjectConstraints",
                columns: new[] { "ProjectId", "TypeId" },
                unique: true);


            // The composite key leads with ExecutionId, so this index serves lookups and restrict
            // checks by GoalId.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectExecutionGoals_GoalId",
                table: "ProjectExecutionGoals",
                column: "GoalId");


            // AssignmentId leads, so this index also serves the restrict check when an assignment
            // is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectExecutions_AssignmentId_Status",
                table: "ProjectExecutions",
                columns: new[] { "AssignmentId", "Status" });


            // ProjectId leads, so this index also serves the restrict check when a project is
            // deleted.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectExecutions_ProjectId_Status",
                table: "ProjectExecutions",
                columns: new[] { "ProjectId", "Status" });


            // Unique: an intent can have at most one assessment.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectFrameAssessments_CaptureIntentId",
                table: "ProjectFrameAssessments",
                column: "CaptureIntentId",
                unique: true);


            // Serves the restrict check on execution delete and lookups by execution.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectFrameAssessments_ExecutionId",
                table: "ProjectFrameAssessments",
                column: "ExecutionId");


            // Serves the restrict check on goal delete.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectFrameAssessments_GoalId",
                table: "ProjectFrameAssessments",
                column: "GoalId");


            // Unique: each photo can have at most one assessment.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectFrameAssessments_PhotoId",
                table: "ProjectFrameAssessments",
                column: "PhotoId",
                unique: true);


            // Serves queries for a project's assessments per goal and decision. With ProjectId
            // leading, it also covers the restrict check on project delete.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectFrameAssessments_ProjectId_GoalId_EffectiveDecision",
                table: "ProjectFrameAssessments",
                columns: new[] { "ProjectId", "GoalId", "EffectiveDecision" });


            // The composite key leads with ProjectId, so lookups by session need this index.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectSessions_SessionId",
                table: "ProjectSessions",
                column: "SessionId");


            // NextEvaluationAt is TEXT, so range scans on this index follow string order of the
            // stored values.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectTelescopeAssignments_NextEvaluationAt",
                table: "ProjectTelescopeAssignments",
                column: "NextEvaluationAt");


            // A telescope can be assigned to a project only once.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectTelescopeAssignments_ProjectId_TelescopeId",
                table: "ProjectTelescopeAssignments",
                columns: new[] { "ProjectId", "TelescopeId" },
                unique: true);


            // Serves finding the assignments on a telescope, filtered by the enable flag.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectTelescopeAssignments_TelescopeId_IsEnabled",
                table: "ProjectTelescopeAssignments",
                columns: new[] { "TelescopeId", "IsEnabled" });


            // At most one config row per assignment and goal.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectTelescopeChannelConfigs_AssignmentId_GoalId",
                table: "ProjectTelescopeChannelConfigs",
                columns: new[] { "AssignmentId", "GoalId" },
                unique: true);


            // The unique index above leads with AssignmentId, so cascades and lookups by GoalId
            // need this one.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectTelescopeChannelConfigs_GoalId",
                table: "ProjectTelescopeChannelConfigs",
                column: "GoalId");


            // Added last, because ProjectExecutions must exist before anything can point at it.
            // When an execution is deleted its sequence instance is kept and its
            // ProjectExecutionId is set to null; this works because the column is nullable.
            migrationBuilder.AddForeignKey(
                name: "FK_SequenceInstances_ProjectExecutions_ProjectExecutionId",
                table: "SequenceInstances",
                column: "ProjectExecutionId",
                principalTable: "ProjectExecutions",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);

        }
    }
}
