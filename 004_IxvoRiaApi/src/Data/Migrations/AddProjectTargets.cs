/*
 * Moves each imaging project's single target into a new ProjectTargets table and re-keys the
 * project's dependent rows to that target. Up runs in three stages. First it creates the table,
 * its indexes, and the new columns on the child tables. Next, raw SQL copies the data across.
 * Last, it sets keys, checks, unique indexes and foreign keys that hold only once the data is in
 * place. Each migrated target reuses its project's Id, so every child row can take TargetId
 * straight from its own ProjectId.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace IxvoRia.Api.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(IxvoRiaDbContext))]
    [Migration("20260909125342_AddProjectTargets")]
    public partial class AddProjectTargets : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each row is one target of a project, keyed by ProjectId plus SortOrder. Its columns
            // mirror the target fields that the backfill below reads from ImagingProjects. Mode,
            // MosaicPlanMode and DarknessRequirement get database defaults, so inserts that omit
            // them still succeed.
            migrationBuilder.CreateTable(
                name: "ProjectTargets",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProjectId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    Label = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    TelescopeId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SpaceObjectId = table.Column<Guid>(type: "TEXT", nullable: false),
                    RaHours = table.Column<double>(type: "REAL", nullable: false),
                    DecDegrees = table.Column<double>(type: "REAL", nullable: false),
                    Epoch = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Mode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false, defaultValue: "Single"),
                    MosaicPlanMode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false, defaultValue: "PanelFirst"),
                    MosaicReferenceWidthDegrees = table.Column<double>(type: "REAL", nullable: true),
                    MosaicReferenceHeightDegrees = table.Column<double>(type: "REAL", nullable: true),
                    MosaicReferenceRotationDegrees = table.Column<double>(type: "REAL", nullable: true),
                    RequiredCameraRotationDegrees = table.Column<double>(type: "REAL", nullable: true),
                    DarknessRequirement = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false, defaultValue: "AstronomicalTwilight"),
                    AcquisitionSettingsJson = table.Column<string>(type: "TEXT", nullable: false),
                    MaxEccentricity = table.Column<double>(type: "REAL", nullable: true),
                    MaxFwhmArcseconds = table.Column<double>(type: "REAL", nullable: true),
                    MinStarCount = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Right ascension and declination are kept in their valid ranges: RaHours in
                    // [0, 24) and DecDegrees in [-90, 90]. The optional quality limits allow NULL,
                    // which means no limit. Otherwise eccentricity must be in [0, 1), FWHM must be
                    // above 0, and the star count must be 0 or more.
                    table.PrimaryKey("PK_ProjectTargets", x => x.Id);
                    table.CheckConstraint("CK_ProjectTargets_DecDegrees", "\"DecDegrees\" >= -90 AND \"DecDegrees\" <= 90");
                    table.CheckConstraint("CK_ProjectTargets_MaxEccentricity", "\"MaxEccentricity\" IS NULL OR (\"MaxEccentricity\" >= 0 AND \"MaxEccentricity\" < 1)");
                    table.CheckConstraint("CK_ProjectTargets_MaxFwhmArcseconds", "\"MaxFwhmArcseconds\" IS NULL OR \"MaxFwhmArcseconds\" > 0");
                    table.CheckConstraint("CK_ProjectTargets_MinStarCount", "\"MinStarCount\" IS NULL OR \"MinStarCount\" >= 0");
                    table.CheckConstraint("CK_ProjectTargets_RaHours", "\"RaHours\" >= 0 AND \"RaHours\" < 24");
                    // Deleting a project deletes its targets.
                    table.ForeignKey(
                        name: "FK_ProjectTargets_ImagingProjects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "ImagingProjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // A space object still used by a target cannot be deleted.
                    table.ForeignKey(
                        name: "FK_ProjectTargets_SpaceObjects_SpaceObjectId",
                        column: x => x.SpaceObjectId,
                        principalTable: "SpaceObjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // TelescopeId is nullable, so a target may have no telescope. A telescope
                    // still referenced by a target cannot be deleted.
                    table.ForeignKey(
                        name: "FK_ProjectTargets_Telescopes_TelescopeId",
                        column: x => x.TelescopeId,
                        principalTable: "Telescopes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // SortOrder must be unique within a project. The backfill gives every migrated target
            // SortOrder 0, and since it creates one target per project, these values cannot
            // collide.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectTargets_ProjectId_SortOrder",
                table: "ProjectTargets",
                columns: new[] { "ProjectId", "SortOrder" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ProjectTargets_SpaceObjectId",
                table: "ProjectTargets",
                column: "SpaceObjectId");

            migrationBuilder.CreateIndex(
                name: "IX_ProjectTargets_TelescopeId",
                table: "ProjectTargets",
                column: "TelescopeId");

            // The column is NOT NULL, so existing rows need a default to be added at all. The
            // UPDATE statements below then overwrite it with ProjectId. The same pattern applies
            // to every TargetId column added here.
            migrationBuilder.AddColumn<Guid>(
                name: "TargetId",
                table: "ProjectChannelGoals",
                type: "TEXT",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            // Existing goals start as 'Auto'. The fold statement further down may replace this
            // with the value from a matching telescope channel config.
            migrationBuilder.AddColumn<string>(
                name: "SelectionMode",
                table: "ProjectChannelGoals",
                type: "TEXT",
                maxLength: 30,
                nullable: false,
                defaultValue: "Auto");

            migrationBuilder.AddColumn<string>(
                name: "DeviceFilterName",
                table: "ProjectChannelGoals",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "TargetId",
                table: "ProjectConstraints",
                type: "TEXT",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            migrationBuilder.AddColumn<Guid>(
                name: "TargetId",
                table: "ProjectMosaicPanels",
                type: "TEXT",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            // SortOrder and Label start out equal on every existing panel. They must be rewritten
            // from PanelIndex before the unique (TargetId, SortOrder) and (TargetId, Label)
            // indexes are created, or targets with two or more panels would collide.
            migrationBuilder.AddColumn<int>(
                name: "SortOrder",
                table: "ProjectMosaicPanels",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "Label",
                table: "ProjectMosaicPanels",
                type: "TEXT",
                maxLength: 100,
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<Guid>(
                name: "TargetId",
                table: "ProjectExecutions",
                type: "TEXT",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            migrationBuilder.AddColumn<Guid>(
                name: "TargetId",
                table: "ProjectCaptureIntents",
                type: "TEXT",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            migrationBuilder.AddColumn<Guid>(
                name: "TargetId",
                table: "ProjectFrameAssessments",
                type: "TEXT",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            migrationBuilder.AddColumn<Guid>(
                name: "TargetId",
                table: "ProjectSessions",
                type: "TEXT",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            // Inserts one target per project and reuses the project Id as the target Id. The
            // telescope is the project's first assignment in this order: enabled before disabled,
            // activated before never activated (IS NULL sorts 0 first), earliest ActivatedAt, then
            // Id. A project with no assignments gets a NULL TelescopeId. The CASE expressions have
            // no ELSE, so the three mosaic reference values become NULL unless TargetMode is
            // 'Mosaic'.
            migrationBuilder.Sql("""
INSERT INTO "ProjectTargets" (
    "Id", "ProjectId", "SortOrder", "Label", "TelescopeId", "SpaceObjectId",
    "RaHours", "DecDegrees", "Epoch", "Mode", "MosaicPlanMode",
    "MosaicReferenceWidthDegrees", "MosaicReferenceHeightDegrees",
    "MosaicReferenceRotationDegrees", "RequiredCameraRotationDegrees",
    "DarknessRequirement", "AcquisitionSettingsJson", "MaxEccentricity",
    "MaxFwhmArcseconds", "MinStarCount", "CreatedAt")
SELECT
    p."Id", p."Id", 0, NULL,
    (SELECT a."TelescopeId" FROM "ProjectTelescopeAssignments" a
      WHERE a."ProjectId" = p."Id"
      ORDER BY a."IsEnabled" DESC, a."ActivatedAt" IS NULL, a."ActivatedAt", a."Id"
      LIMIT 1),
    p."SpaceObjectId", p."TargetRaHours", p."TargetDecDegrees", p."TargetEpoch",
    p."TargetMode", p."MosaicPlanMode",
    CASE WHEN p."TargetMode" = 'Mosaic' THEN p."MosaicReferenceWidthDegrees" END,
    CASE WHEN p."TargetMode" = 'Mosaic' THEN p."MosaicReferenceHeightDegrees" END,
    CASE WHEN p."TargetMode" = 'Mosaic' THEN p."MosaicReferenceRotationDegrees" END,
    p."RequiredCameraRotationDegrees", p."DarknessRequirement",
    p."AcquisitionSettingsJson", p."MaxEccentricity", p."MaxFwhmArcseconds",
    p."MinStarCount", p."CreatedAt"
FROM "ImagingProjects" p;
""");
            // These UPDATE statements are correct only because of the target Id choice above: the
            // target row for a project has the project's Id, so setting TargetId to ProjectId
            // points each row at that target.
            migrationBuilder.Sql("""
UPDATE "ProjectChannelGoals" SET "TargetId" = "ProjectId";
""");
            migrationBuilder.Sql("""
UPDATE "ProjectConstraints" SET "TargetId" = "ProjectId";
""");
            migrationBuilder.Sql("""
UPDATE "ProjectMosaicPanels" SET "TargetId" = "ProjectId";
""");
            migrationBuilder.Sql("""
UPDATE "ProjectExecutions" SET "TargetId" = "ProjectId";
""");
            migrationBuilder.Sql("""
UPDATE "ProjectFrameAssessments" SET "TargetId" = "ProjectId";
""");
            migrationBuilder.Sql("""
UPDATE "ProjectSessions" SET "TargetId" = "ProjectId";
""");
            // Takes ProjectId from the execution named by each intent's ExecutionId. The statement
            // reads e.ProjectId rather than e.TargetId, so it does not depend on the
            // ProjectExecutions update running first.
            migrationBuilder.Sql("""
UPDATE "ProjectCaptureIntents" SET "TargetId" = (
    SELECT e."ProjectId" FROM "ProjectExecutions" e
    WHERE e."Id" = "ProjectCaptureIntents"."ExecutionId");
""");
            // Turns the 1-based PanelIndex into a 0-based SortOrder and builds the label with
            // SQLite's || operator. For example, PanelIndex 3 gives SortOrder 2 and Label 'Panel
            // 3'.
            migrationBuilder.Sql("""
UPDATE "ProjectMosaicPanels"
SET "SortOrder" = "PanelIndex" - 1,
    "Label" = 'Panel ' || "PanelIndex";
""");
            // Folds each goal's per-telescope config into the goal itself. A config is used only
            // when its assignment's project and telescope match the goal's target, so this must
            // run after the target insert and the goal TargetId update. Goals with no matching
            // config are left unchanged. Non-null overrides replace ExposureSeconds and Gain. A
            // goal stays enabled only if both the goal and the config are enabled, with a NULL
            // config flag counting as enabled: a goal with IsEnabled 1 and a config with IsEnabled
            // 0 ends as 0. Targets with a NULL telescope never match.
            migrationBuilder.Sql("""
UPDATE "ProjectChannelGoals"
SET "SelectionMode" = COALESCE("folded"."SelectionMode", 'Auto'),
    "DeviceFilterName" = "folded"."DeviceFilterName",
    "ExposureSeconds" = COALESCE("folded"."ExposureSecondsOverride",
                                 "ProjectChannelGoals"."ExposureSeconds"),
    "Gain" = COALESCE("folded"."GainOverride", "ProjectChannelGoals"."Gain"),
    "IsEnabled" = CASE
        WHEN "ProjectChannelGoals"."IsEnabled" = 1
             AND COALESCE("folded"."IsEnabled", 1) = 1 THEN 1 ELSE 0 END
FROM (
    SELECT c."GoalId" AS "GoalId", c."IsEnabled" AS "IsEnabled",
           c."SelectionMode" AS "SelectionMode",
           c."DeviceFilterName" AS "DeviceFilterName",
           c."ExposureSecondsOverride" AS "ExposureSecondsOverride",
           c."GainOverride" AS "GainOverride"
    FROM "ProjectTelescopeChannelConfigs" c
    JOIN "ProjectTelescopeAssignments" a ON a."Id" = c."AssignmentId"
    JOIN "ProjectChannelGoals" g ON g."Id" = c."GoalId"
    JOIN "ProjectTargets" t ON t."Id" = g."TargetId"
                           AND t."ProjectId" = a."ProjectId"
                           AND t."TelescopeId" = a."TelescopeId"
) AS "folded"
WHERE "folded"."GoalId" = "ProjectChannelGoals"."Id";
""");

            // Session rows are re-keyed by target and session. This needs TargetId filled in
            // first, which the earlier UPDATE has done.
            migrationBuilder.DropPrimaryKey(
                name: "PK_ProjectSessions",
                table: "ProjectSessions");

            migrationBuilder.AddPrimaryKey(
                name: "PK_ProjectSessions",
                table: "ProjectSessions",
                columns: new[] { "TargetId", "SessionId" });

            // The new primary key starts with TargetId, so this separate index serves lookups by
            // ProjectId.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectSessions_ProjectId",
                table: "ProjectSessions",
                column: "ProjectId");

            // Row and Column become optional, so a panel can exist without a grid position.
            migrationBuilder.AlterColumn<int>(
                name: "Row",
                table: "ProjectMosaicPanels",
                type: "INTEGER",
                nullable: true,
                oldClrType: typeof(int),
                oldType: "INTEGER");

            migrationBuilder.AlterColumn<int>(
                name: "Column",
                table: "ProjectMosaicPanels",
                type: "INTEGER",
                nullable: true,
                oldClrType: typeof(int),
                oldType: "INTEGER");

            // Row and Column must be both set or both NULL. A panel cannot have only half a
            // position.
            migrationBuilder.AddCheckConstraint(
                name: "CK_ProjectMosaicPanels_Position",
                table: "ProjectMosaicPanels",
                sql: "(\"Row\" IS NULL) = (\"Column\" IS NULL)");

            migrationBuilder.CreateIndex(
                name: "IX_ProjectMosaicPanels_TargetId_Label",
                table: "ProjectMosaicPanels",
                columns: new[] { "TargetId", "Label" },
                unique: true);

            // The filter leaves out unpositioned panels, so any number of them can share a target.
            // Positioned panels must each have a distinct cell.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectMosaicPanels_TargetId_Row_Column",
                table: "ProjectMosaicPanels",
                columns: new[] { "TargetId", "Row", "Column" },
                unique: true,
                filter: "\"Row\" IS NOT NULL AND \"Column\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_ProjectMosaicPanels_TargetId_SortOrder",
                table: "ProjectMosaicPanels",
                columns: new[] { "TargetId", "SortOrder" },
                unique: true);

            // Each channel gets at most one goal per target, and each constraint type at most one
            // row per target. Both indexes rely on each project having had only one such row per
            // channel or type before this migration.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectChannelGoals_TargetId_ChannelId",
                table: "ProjectChannelGoals",
                columns: new[] { "TargetId", "ChannelId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ProjectConstraints_TargetId_TypeId",
                table: "ProjectConstraints",
                columns: new[] { "TargetId", "TypeId" },
                unique: true);

            // These indexes are plain, not unique. Executions, intents and assessments can repeat
            // for the same target.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectExecutions_TargetId_Status",
                table: "ProjectExecutions",
                columns: new[] { "TargetId", "Status" });

            migrationBuilder.CreateIndex(
                name: "IX_ProjectCaptureIntents_TargetId",
                table: "ProjectCaptureIntents",
                column: "TargetId");

            migrationBuilder.CreateIndex(
                name: "IX_ProjectFrameAssessments_TargetId_GoalId_EffectiveDecision",
                table: "ProjectFrameAssessments",
                columns: new[] { "TargetId", "GoalId", "EffectiveDecision" });

            // Foreign keys come after the backfill, when every TargetId already matches a
            // ProjectTargets Id. With Restrict, a target cannot be deleted while capture intents
            // still point to it.
            migrationBuilder.AddForeignKey(
                name: "FK_ProjectCaptureIntents_ProjectTargets_TargetId",
                table: "ProjectCaptureIntents",
                column: "TargetId",
                principalTable: "ProjectTargets",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Goals, constraints and mosaic panels are part of a target's definition, so deleting
            // a target cascades to them.
            migrationBuilder.AddForeignKey(
                name: "FK_ProjectChannelGoals_ProjectTargets_TargetId",
                table: "ProjectChannelGoals",
                column: "TargetId",
                principalTable: "ProjectTargets",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ProjectConstraints_ProjectTargets_TargetId",
                table: "ProjectConstraints",
                column: "TargetId",
                principalTable: "ProjectTargets",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Executions, frame assessments and sessions block deletion of their target instead of
            // being removed with it.
            migrationBuilder.AddForeignKey(
                name: "FK_ProjectExecutions_ProjectTargets_TargetId",
                table: "ProjectExecutions",
                column: "TargetId",
                principalTable: "ProjectTargets",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_ProjectFrameAssessments_ProjectTargets_TargetId",
                table: "ProjectFrameAssessments",
                column: "TargetId",
                principalTable: "ProjectTargets",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_ProjectMosaicPanels_ProjectTargets_TargetId",
                table: "ProjectMosaicPanels",
                column: "TargetId",
                principalTable: "ProjectTargets",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Sessions also use Restrict. Because TargetId is now part of their primary key, a
            // session row cannot outlive its target.
            migrationBuilder.AddForeignKey(
                name: "FK_ProjectSessions_ProjectTargets_TargetId",
                table: "ProjectSessions",
                column: "TargetId",
                principalTable: "ProjectTargets",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }
    }
}
