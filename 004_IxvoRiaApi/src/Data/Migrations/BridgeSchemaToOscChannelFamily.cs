/*
 * Moves the schema forward one step for IxvoRiaDbContext. Up first widens existing tables with
 * nullable or defaulted columns and makes Sessions.TelescopeId optional. It then creates thirteen
 * new tables for collaboration, uploads and background work, with principal tables before the
 * tables that point at them, indexes everything, and seeds one Channels row. Down undoes these
 * steps in the reverse dependency order: it deletes the seeded row, drops dependent tables before
 * their principals, drops indexes before the columns they cover, and last restores the required
 * TelescopeId and its index. Both methods only queue operations on the MigrationBuilder, which
 * runs them in the order they are added, so the sequence inside each method matters.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    /// <summary>
    /// Takes the schema from SplitTelescopeController's model to the one ReplaceDuoWithOscChannelFamily
    /// starts from: the collaboration, upload and task tables, soft delete and the other columns
    /// added in between, and the dual-band channel row that migration renames.
    /// </summary>
    [DbContext(typeof(IxvoRiaDbContext))]
    [Migration("20260729120000_BridgeSchemaToOscChannelFamily")]
    public partial class BridgeSchemaToOscChannelFamily : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The single-column TelescopeId index goes because the composite (TelescopeId,
            // ExternalId) index created further down leads with TelescopeId and can serve lookups
            // on that column alone. Down brings this index back only after it has dropped the
            // composite one.
            migrationBuilder.DropIndex(
                name: "IX_Sessions_TelescopeId",
                table: "Sessions");


            // The settings added as nullable booleans or integers read null on every existing
            // UserSettings row, so code reading them must handle null as a third state and not
            // treat it as false or zero. bool is stored in the INTEGER store type here.
            migrationBuilder.AddColumn<bool>(
                name: "AutoDiscoveryEnabled",
                table: "UserSettings",
                type: "INTEGER",
                nullable: true);


            migrationBuilder.AddColumn<bool>(
                name: "AutoSyncEnabled",
                table: "UserSettings",
                type: "INTEGER",
                nullable: true);


            // No check constraint is declared, so the database accepts any integer here, including
            // negatives or values above 100; existing settings rows read null until a value is
            // written.
            migrationBuilder.AddColumn<int>(
                name: "FocalLengthTolerancePercent",
                table: "UserSettings",
                type: "INTEGER",
                nullable: true);


            // Unlike the nullable flags above, this one is required, so it needs a default for
            // rows that already exist. Each current UserSettings row is filled with false, so
            // every existing user reads as not having completed onboarding.
            migrationBuilder.AddColumn<bool>(
                name: "OnboardingCompleted",
                table: "UserSettings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);


            // The CLR type here is DateTime, not the DateTimeOffset used by the DeletedAt columns
            // below. Both map to TEXT, and existing rows get null.
            migrationBuilder.AddColumn<DateTime>(
                name: "SyncCutoffUtc",
                table: "UserSettings",
                type: "TEXT",
                nullable: true);


            // A nullable REAL, so telescopes already stored have no pixel size until one is
            // written. PhotoMetadata gets its own PixelSizeMicrons column further down, separate
            // from this one.
            migrationBuilder.AddColumn<double>(
                name: "PixelSize",
                table: "Telescopes",
                type: "REAL",
                nullable: true);


            // This column is declared with CLR type string in this operation rather than a date
            // type, though it lands in the same TEXT store type the date columns use. Existing
            // controllers get null.
            migrationBuilder.AddColumn<string>(
                name: "LastTelescopeFrameCapturedAt",
                table: "TelescopeControllers",
                type: "TEXT",
                nullable: true);


            // The column is declared without a foreign key, so the database neither checks the
            // value against Telescopes nor clears it when that telescope row is deleted.
            migrationBuilder.AddColumn<Guid>(
                name: "LastTelescopeId",
                table: "TelescopeControllers",
                type: "TEXT",
                nullable: true);


            // A stack's link to a collaboration project has no foreign key.
            // IX_Stacks_CollaborationProjectId, created later, speeds up lookups by project, but
            // the database does not clear this value when the project is deleted.
            migrationBuilder.AddColumn<Guid>(
                name: "CollaborationProjectId",
                table: "Stacks",
                type: "TEXT",
                nullable: true);


            // DeletedAt and IsDeleted form a soft-delete pair that is added to Stacks,
            // SpaceObjects, Sessions, Photos and PhotoBuckets. Existing rows start with DeletedAt
            // null and IsDeleted false, so every row already stored counts as not deleted after
            // the migration.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "DeletedAt",
                table: "Stacks",
                type: "TEXT",
                nullable: true);


            // Free-form TEXT with no maxLength, so the database puts no limit on the format or
            // length of what is written. Existing stacks get null.
            migrationBuilder.AddColumn<string>(
                name: "EdgeCropping",
                table: "Stacks",
                type: "TEXT",
                nullable: true);


            // IsDeleted is required, so it must carry the false default: adding a NOT NULL column
            // to a table that already holds rows needs a value to put in each of them.
            migrationBuilder.AddColumn<bool>(
                name: "IsDeleted",
                table: "Stacks",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);


            // Existing StackLightEntries get false. For example, a stack that had 20 light entries
            // before this migration has all 20 read as IsIncluded = false afterwards until code
            // sets them, so a count of included entries for that stack gives 0.
            migrationBuilder.AddColumn<bool>(
                name: "IsIncluded",
                table: "StackLightEntries",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);


            // This is the same soft-delete pair as on Stacks.
            // CollaborationProjects.TargetSpaceObjectId refers to SpaceObjects with SetNull, which
            // acts only when a SpaceObjects row is really deleted, not when IsDeleted becomes
            // true.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "DeletedAt",
                table: "SpaceObjects",
                type: "TEXT",
                nullable: true);


            // It gets the false default for the same reason as Stacks.IsDeleted: the column is
            // required and the table may already hold rows.
            migrationBuilder.AddColumn<bool>(
                name: "IsDeleted",
                table: "SpaceObjects",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);


            // Makes a session's telescope optional while keeping existing values. oldNullable is
            // not given, and EF Core reads that as false, which matches the required column being
            // replaced. From here on a session may be stored without a telescope.
            migrationBuilder.AlterColumn<Guid>(
                name: "TelescopeId",
                table: "Sessions",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(Guid),
                oldType: "TEXT");


            // As on Stacks, this link has no foreign key, and IX_Sessions_CollaborationProjectId
            // is its only support in the database. The CollaborationSessions table created below
            // links sessions to projects through real foreign keys instead.
            migrationBuilder.AddColumn<Guid>(
                name: "CollaborationProjectId",
                table: "Sessions",
                type: "TEXT",
                nullable: true);


            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "DeletedAt",
                table: "Sessions",
                type: "TEXT",
                nullable: true);


            // ExternalId, capped at 64 characters in the model, pairs with TelescopeId in the
            // non-unique IX_Sessions_TelescopeId_ExternalId. The database therefore does not stop
            // two sessions from sharing the same telescope and external id.
            migrationBuilder.AddColumn<string>(
                name: "ExternalId",
                table: "Sessions",
                type: "TEXT",
                maxLength: 64,
                nullable: true);


            // Same soft-delete flag and false default as on Stacks; Sessions also receives
            // DeletedAt just above.
            migrationBuilder.AddColumn<bool>(
                name: "IsDeleted",
                table: "Sessions",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);


            // Defaults to false, so every existing session counts as not externally managed.
            // PhotoBuckets gets the same flag with the same default below.
            migrationBuilder.AddColumn<bool>(
                name: "IsExternallyManaged",
                table: "Sessions",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);


            // ProcessedPhotos gain a required IsFeatured flag, and existing rows get false, so
            // none is featured after the migration. No unique index covers the flag, so the
            // database allows several rows to be true at once.
            migrationBuilder.AddColumn<bool>(
                name: "IsFeatured",
                table: "ProcessedPhotos",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);


            // DedupKey is indexed by the plain, non-unique IX_Photos_DedupKey. Lookups by key are
            // fast, but the database accepts duplicate keys, so a duplicate check has to query for
            // an existing key; a failing insert will not signal one. Existing photos get null.
            migrationBuilder.AddColumn<string>(
                name: "DedupKey",
                table: "Photos",
                type: "TEXT",
                maxLength: 64,
                nullable: true);


            // Photos join the soft-delete scheme. CollaborationApplicationFrames.PhotoId uses
            // SetNull, which reacts only to a real delete of the photo row, not to IsDeleted
            // turning true.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "DeletedAt",
                table: "Photos",
                type: "TEXT",
                nullable: true);


            // Eccentricity, Fwhm and StarCount are all nullable, so photos stored before this
            // migration have no value for them, and code reading them must handle null.
            migrationBuilder.AddColumn<double>(
                name: "Eccentricity",
                table: "Photos",
                type: "REAL",
                nullable: true);


            // Paired with PhotoBucketId in IX_Photos_PhotoBucketId_ExternalId below. That index is
            // not unique, so the pair is not guaranteed distinct.
            migrationBuilder.AddColumn<string>(
                name: "ExternalId",
                table: "Photos",
                type: "TEXT",
                maxLength: 64,
                nullable: true);


            // REAL like Eccentricity. The schema records no unit for it.
            migrationBuilder.AddColumn<double>(
                name: "Fwhm",
                table: "Photos",
                type: "REAL",
                nullable: true);


            migrationBuilder.AddColumn<bool>(
                name: "IsDeleted",
                table: "Photos",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);


            // Because the column is nullable, a photo with no count stays distinct from one whose
            // count is 0.
            migrationBuilder.AddColumn<int>(
                name: "StarCount",
                table: "Photos",
                type: "INTEGER",
                nullable: true);


            // Every PhotoMetadata column added from here is nullable: camera model up to 200
            // characters, RA and Dec in degrees, field radius, focal length, pixel size and sensor
            // dimensions. Existing metadata rows get null in each, so code must handle a partly
            // filled row.
            migrationBuilder.AddColumn<string>(
                name: "CameraModel",
                table: "PhotoMetadata",
                type: "TEXT",
                maxLength: 200,
                nullable: true);


            // No check constraint limits the range, so the database accepts any double here,
            // including values outside the usual declination span of −90 to 90 degrees.
            migrationBuilder.AddColumn<double>(
                name: "DecDegrees",
                table: "PhotoMetadata",
                type: "REAL",
                nullable: true);


            // Whole millimetres only, since the CLR type is int. A focal length such as 530.5 mm
            // has to be rounded before it can be stored.
            migrationBuilder.AddColumn<int>(
                name: "FocalLengthMm",
                table: "PhotoMetadata",
                type: "INTEGER",
                nullable: true);


            // REAL in degrees per its name, with no constraint on sign or size.
            migrationBuilder.AddColumn<double>(
                name: "FovRadiusDegrees",
                table: "PhotoMetadata",
                type: "REAL",
                nullable: true);


            // This per-photo pixel size is independent of Telescopes.PixelSize added above.
            // Nothing in the schema keeps the two in step.
            migrationBuilder.AddColumn<double>(
                name: "PixelSizeMicrons",
                table: "PhotoMetadata",
                type: "REAL",
                nullable: true);


            migrationBuilder.AddColumn<double>(
                name: "RaDegrees",
                table: "PhotoMetadata",
                type: "REAL",
                nullable: true);


            // Height and width are separate nullable integers, so one can be known while the other
            // is null. For a 6248 × 4176 sensor, SensorWidthPx holds 6248 and SensorHeightPx holds
            // 4176.
            migrationBuilder.AddColumn<int>(
                name: "SensorHeightPx",
                table: "PhotoMetadata",
                type: "INTEGER",
                nullable: true);


            migrationBuilder.AddColumn<int>(
                name: "SensorWidthPx",
                table: "PhotoMetadata",
                type: "INTEGER",
                nullable: true);


            // PhotoBuckets gets the same soft-delete pair as the other tables, with existing
            // buckets starting as not deleted.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "DeletedAt",
                table: "PhotoBuckets",
                type: "TEXT",
                nullable: true);


            // Paired with SessionId in the non-unique IX_PhotoBuckets_SessionId_ExternalId, in the
            // same way Sessions pairs ExternalId with TelescopeId.
            migrationBuilder.AddColumn<string>(
                name: "ExternalId",
                table: "PhotoBuckets",
                type: "TEXT",
                maxLength: 64,
                nullable: true);


            migrationBuilder.AddColumn<bool>(
                name: "IsDeleted",
                table: "PhotoBuckets",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);


            // Matches Sessions.IsExternallyManaged. Existing buckets get false.
            migrationBuilder.AddColumn<bool>(
                name: "IsExternallyManaged",
                table: "PhotoBuckets",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);


            // This table is created before every table that points at it (requirements,
            // collaborators and collaboration sessions), because a foreign key needs its principal
            // table to exist. Telescopes and SpaceObjects, which it points at, already exist.
            // AstroKey is required and, through IX_CollaborationProjects_AstroKey below, unique.
            migrationBuilder.CreateTable(
                name: "CollaborationProjects",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HostTelescopeId = table.Column<Guid>(type: "TEXT", nullable: true),
                    TargetSpaceObjectId = table.Column<Guid>(type: "TEXT", nullable: true),
                    AccessMode = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    AllowIntegratedContributors = table.Column<bool>(type: "INTEGER", nullable: false),
                    AllowWebContributors = table.Column<bool>(type: "INTEGER", nullable: false),
                    AstroKey = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                    ExpiresAt = table.Column<string>(type: "TEXT", nullable: true),
                    HostDisplayName = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    InterestRadiusDegrees = table.Column<double>(type: "REAL", nullable: false),
                    ProjectName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    RadiusPreset = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    TargetDecDegrees = table.Column<double>(type: "REAL", nullable: false),
                    TargetRaDegrees = table.Column<double>(type: "REAL", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CollaborationProjects", x => x.Id);
                    // Deleting a SpaceObjects row keeps the project: the database sets
                    // TargetSpaceObjectId to null, which the nullable column allows.
                    // TargetRaDegrees and TargetDecDegrees are required, so the project still has
                    // target coordinates after the link is cleared.
                    table.ForeignKey(
                        name: "FK_CollaborationProjects_SpaceObjects_TargetSpaceObjectId",
                        column: x => x.TargetSpaceObjectId,
                        principalTable: "SpaceObjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // Likewise, deleting the host telescope leaves the project in place with
                    // HostTelescopeId null.
                    table.ForeignKey(
                        name: "FK_CollaborationProjects_Telescopes_HostTelescopeId",
                        column: x => x.HostTelescopeId,
                        principalTable: "Telescopes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });


            // JoinedCollaborations has no foreign keys. It keeps the project name, host name, host
            // base URL, target coordinates and radius in its own columns rather than referencing
            // CollaborationProjects, and its AstroKey index below is not unique, so several rows
            // may carry the same key.
            migrationBuilder.CreateTable(
                name: "JoinedCollaborations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AccessMode = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    ApplicationDeclineReason = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    ApplicationStatus = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    AstroKey = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    AutoUploadNewData = table.Column<bool>(type: "INTEGER", nullable: false),
                    DataScope = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    HasSubmitted = table.Column<bool>(type: "INTEGER", nullable: false),
                    HostDisplayName = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    HostPublicBaseUrl = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    HostReturnToken = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    InterestRadiusDegrees = table.Column<double>(type: "REAL", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    JoinedAt = table.Column<string>(type: "TEXT", nullable: false),
                    LastExternalSyncAt = table.Column<string>(type: "TEXT", nullable: true),
                    LastSyncedAt = table.Column<string>(type: "TEXT", nullable: true),
                    Mode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    MyDisplayName = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    MyTelescopePrefillName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    ProjectName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    TargetDecDegrees = table.Column<double>(type: "REAL", nullable: false),
                    TargetRaDegrees = table.Column<double>(type: "REAL", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_JoinedCollaborations", x => x.Id);
                });


            // Links two telescopes, and both foreign keys cascade. Deleting a telescope therefore
            // removes every share row it takes part in, whether it is on the A side or the B side.
            migrationBuilder.CreateTable(
                name: "TelescopeCalibrationShares",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    TelescopeAId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TelescopeBId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                    ShareBias = table.Column<bool>(type: "INTEGER", nullable: false),
                    ShareDark = table.Column<bool>(type: "INTEGER", nullable: false),
                    ShareFlat = table.Column<bool>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TelescopeCalibrationShares", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TelescopeCalibrationShares_Telescopes_TelescopeAId",
                        column: x => x.TelescopeAId,
                        principalTable: "Telescopes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // The unique index on (TelescopeAId, TelescopeBId) puts A first, so a separate
                    // TelescopeBId index is created below for lookups and cascades that start from
                    // the B side.
                    table.ForeignKey(
                        name: "FK_TelescopeCalibrationShares_Telescopes_TelescopeBId",
                        column: x => x.TelescopeBId,
                        principalTable: "Telescopes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });


            // None of the Guid references here (CollaborationProjectId, SpaceObjectId,
            // TargetBucketId, TelescopeId) is declared as a foreign key, so the database accepts
            // any value and takes no action when the rows they name are deleted. TotalBytes is a
            // long, so totals beyond the int limit of 2,147,483,647 bytes fit.
            migrationBuilder.CreateTable(
                name: "UploadBatches",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CollaborationProjectId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CollaboratorDisplayName = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    CollaboratorKind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    CollaboratorTelescopeName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    ContributorReturnToken = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                    ExpiresAt = table.Column<string>(type: "TEXT", nullable: false),
                    FrameExternalId = table.Column<string>(type: "TEXT", nullable: true),
                    IsApplication = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastActivityAt = table.Column<string>(type: "TEXT", nullable: false),
                    RemoteInstallationId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    SpaceObjectId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    TargetBucketId = table.Column<Guid>(type: "TEXT", nullable: true),
                    TelescopeId = table.Column<Guid>(type: "TEXT", nullable: true),
                    TotalBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    TotalFiles = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UploadBatches", x => x.Id);
                });


            // WorkTasks is a standalone table with no foreign keys. PayloadJson and ResultJson are
            // unbounded TEXT with no format check. ProgressCurrent and ProgressTotal are
            // separately nullable, so a task can report progress without a total, and the database
            // does not require current ≤ total.
            migrationBuilder.CreateTable(
                name: "WorkTasks",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompletedAt = table.Column<string>(type: "TEXT", nullable: true),
                    CorrelationId = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                    ErrorMessage = table.Column<string>(type: "TEXT", nullable: true),
                    PayloadJson = table.Column<string>(type: "TEXT", nullable: true),
                    ProgressCurrent = table.Column<int>(type: "INTEGER", nullable: true),
                    ProgressMessage = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    ProgressTotal = table.Column<int>(type: "INTEGER", nullable: true),
                    ResultJson = table.Column<string>(type: "TEXT", nullable: true),
                    StartedAt = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Title = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    Type = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkTasks", x => x.Id);
                });


            // Created after CollaborationProjects, which it references, and before
            // CollaborationApplicationFrames, which references it. ChannelId is optional, so a
            // requirement may name only a FrameType.
            migrationBuilder.CreateTable(
                name: "CollaborationApplicationRequirements",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ChannelId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CollaborationProjectId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DisplayOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    FrameType = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CollaborationApplicationRequirements", x => x.Id);
                    // With Restrict, the database rejects deleting a Channels row while any
                    // requirement still points at it. It neither cascades the delete nor clears
                    // ChannelId.
                    table.ForeignKey(
                        name: "FK_CollaborationApplicationRequirements_Channels_ChannelId",
                        column: x => x.ChannelId,
                        principalTable: "Channels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Deleting a project removes its requirements, and through the cascade on
                    // RequirementId further down, the application frames attached to them.
                    table.ForeignKey(
                        name: "FK_CollaborationApplicationRequirements_CollaborationProjects_CollaborationProjectId",
                        column: x => x.CollaborationProjectId,
                        principalTable: "CollaborationProjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });


            // Each collaborator belongs to exactly one project, since CollaborationProjectId is
            // required. The contributing telescope is optional, and ReturnToken is capped at 64
            // characters and made unique by IX_Collaborators_ReturnToken.
            migrationBuilder.CreateTable(
                name: "Collaborators",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CollaborationProjectId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ContributorTelescopeId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ApplicationDeclineReason = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    ApplicationReviewedAt = table.Column<string>(type: "TEXT", nullable: true),
                    ApplicationStatus = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    ApplicationSubmittedAt = table.Column<string>(type: "TEXT", nullable: true),
                    ContributorType = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    JoinedAt = table.Column<string>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    LastContributedAt = table.Column<string>(type: "TEXT", nullable: true),
                    RemoteInstallationId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    ReturnToken = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    SubmissionStatus = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    SubmittedAt = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Collaborators", x => x.Id);
                    // Deleting a project removes its collaborators, which in turn cascades to
                    // their application frames and collaboration sessions.
                    table.ForeignKey(
                        name: "FK_Collaborators_CollaborationProjects_CollaborationProjectId",
                        column: x => x.CollaborationProjectId,
                        principalTable: "CollaborationProjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting the contributing telescope keeps the collaborator and clears
                    // ContributorTelescopeId.
                    table.ForeignKey(
                        name: "FK_Collaborators_Telescopes_ContributorTelescopeId",
                        column: x => x.ContributorTelescopeId,
                        principalTable: "Telescopes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });


            // The unique index on (JoinedCollaborationId, PhotoId) below rejects a second row for
            // the same photo in the same joined collaboration. A retry therefore has to update
            // Attempts, Status and LastError on the existing row rather than insert a new one.
            // PhotoId, SessionId and HostBucketId carry no foreign keys.
            migrationBuilder.CreateTable(
                name: "CollaborationAutoUploadLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    JoinedCollaborationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Attempts = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                    HostBucketId = table.Column<Guid>(type: "TEXT", nullable: true),
                    LastError = table.Column<string>(type: "TEXT", nullable: true),
                    PhotoId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SessionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    UploadedAt = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CollaborationAutoUploadLogs", x => x.Id);
                    // Leaving a joined collaboration by deleting its row removes its upload logs
                    // with it.
                    table.ForeignKey(
                        name: "FK_CollaborationAutoUploadLogs_JoinedCollaborations_JoinedCollaborationId",
                        column: x => x.JoinedCollaborationId,
                        principalTable: "JoinedCollaborations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });


            // Maps a local id of a given kind to a host id within one joined collaboration. The
            // unique index on (JoinedCollaborationId, LocalKind, LocalId) allows each local item
            // one mapping per collaboration. HostId is not unique, so two local items may map to
            // the same host id.
            migrationBuilder.CreateTable(
                name: "CollaborationExternalStateMaps",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    JoinedCollaborationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                    HostId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LocalKind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CollaborationExternalStateMaps", x => x.Id);
                    table.ForeignKey(
                        name: "FK_CollaborationExternalStateMaps_JoinedCollaborations_JoinedCollaborationId",
                        column: x => x.JoinedCollaborationId,
                        principalTable: "JoinedCollaborations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });


            // Lists local items for a joined collaboration by Kind and LocalId. Only
            // JoinedCollaborationId is indexed and nothing here is unique, so the database accepts
            // repeated (Kind, LocalId) pairs.
            migrationBuilder.CreateTable(
                name: "JoinedCollaborationScopeItems",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    JoinedCollaborationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_JoinedCollaborationScopeItems", x => x.Id);
                    table.ForeignKey(
                        name: "FK_JoinedCollaborationScopeItems_JoinedCollaborations_JoinedCollaborationId",
                        column: x => x.JoinedCollaborationId,
                        principalTable: "JoinedCollaborations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });


            // Each file belongs to exactly one batch and is removed with it by the cascade below.
            // TusFileId is nullable and indexed but not unique. DeclaredSizeBytes is a long, like
            // UploadBatches.TotalBytes.
            migrationBuilder.CreateTable(
                name: "UploadFiles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    UploadBatchId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DeclaredSizeBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    FileName = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    TusFileId = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UploadFiles", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UploadFiles_UploadBatches_UploadBatchId",
                        column: x => x.UploadBatchId,
                        principalTable: "UploadBatches",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });


            // This table has three parents and is created after all of them: Collaborators and
            // CollaborationApplicationRequirements are created above, and Photos already exists.
            migrationBuilder.CreateTable(
                name: "CollaborationApplicationFrames",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CollaboratorId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PhotoId = table.Column<Guid>(type: "TEXT", nullable: true),
                    RequirementId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                    DeclaredFileName = table.Column<string>(type: "TEXT", maxLength: 400, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CollaborationApplicationFrames", x => x.Id);
                    // A frame is removed if either its requirement or its collaborator is deleted.
                    // Deleting a project reaches the same frames along both paths.
                    table.ForeignKey(
                        name: "FK_CollaborationApplicationFrames_CollaborationApplicationRequirements_RequirementId",
                        column: x => x.RequirementId,
                        principalTable: "CollaborationApplicationRequirements",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_CollaborationApplicationFrames_Collaborators_CollaboratorId",
                        column: x => x.CollaboratorId,
                        principalTable: "Collaborators",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting the photo keeps the frame with PhotoId null. DeclaredFileName still
                    // records which file was named for the requirement.
                    table.ForeignKey(
                        name: "FK_CollaborationApplicationFrames_Photos_PhotoId",
                        column: x => x.PhotoId,
                        principalTable: "Photos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });


            // Links a session to a project through a collaborator, with three cascading foreign
            // keys, so deleting the project, the collaborator or the session each removes the link
            // row. Deleting a project reaches these rows both directly and through Collaborators.
            migrationBuilder.CreateTable(
                name: "CollaborationSessions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CollaborationProjectId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CollaboratorId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SessionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LinkedAt = table.Column<string>(type: "TEXT", nullable: false),
                    Type = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CollaborationSessions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_CollaborationSessions_CollaborationProjects_CollaborationProjectId",
                        column: x => x.CollaborationProjectId,
                        principalTable: "CollaborationProjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_CollaborationSessions_Collaborators_CollaboratorId",
                        column: x => x.CollaboratorId,
                        principalTable: "Collaborators",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Only the link row goes when a session is deleted. In the other direction,
                    // deleting a link never deletes the Sessions row.
                    table.ForeignKey(
                        name: "FK_CollaborationSessions_Sessions_SessionId",
                        column: x => x.SessionId,
                        principalTable: "Sessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });


            // Indexes on the existing tables are created here, after every column they name
            // exists. Down drops these six before dropping the columns they cover.
            migrationBuilder.CreateIndex(
                name: "IX_Stacks_CollaborationProjectId",
                table: "Stacks",
                column: "CollaborationProjectId");


            migrationBuilder.CreateIndex(
                name: "IX_Sessions_CollaborationProjectId",
                table: "Sessions",
                column: "CollaborationProjectId");


            // TelescopeId leads this composite, so it takes over the role of the single-column
            // index dropped at the start of Up.
            migrationBuilder.CreateIndex(
                name: "IX_Sessions_TelescopeId_ExternalId",
                table: "Sessions",
                columns: new[] { "TelescopeId", "ExternalId" });


            migrationBuilder.CreateIndex(
                name: "IX_Photos_DedupKey",
                table: "Photos",
                column: "DedupKey");


            // Leads with PhotoBucketId, so it also helps lookups of all photos in one bucket. It
            // is not unique.
            migrationBuilder.CreateIndex(
                name: "IX_Photos_PhotoBucketId_ExternalId",
                table: "Photos",
                columns: new[] { "PhotoBucketId", "ExternalId" });


            migrationBuilder.CreateIndex(
                name: "IX_PhotoBuckets_SessionId_ExternalId",
                table: "PhotoBuckets",
                columns: new[] { "SessionId", "ExternalId" });


            // Each foreign-key column on the new tables gets a single-column index unless it is
            // the first column of a composite index. That is how
            // CollaborationSessions.CollaborationProjectId,
            // TelescopeCalibrationShares.TelescopeAId and the JoinedCollaborationId columns of the
            // upload logs and state maps are covered.
            migrationBuilder.CreateIndex(
                name: "IX_CollaborationApplicationFrames_CollaboratorId",
                table: "CollaborationApplicationFrames",
                column: "CollaboratorId");


            migrationBuilder.CreateIndex(
                name: "IX_CollaborationApplicationFrames_PhotoId",
                table: "CollaborationApplicationFrames",
                column: "PhotoId");


            migrationBuilder.CreateIndex(
                name: "IX_CollaborationApplicationFrames_RequirementId",
                table: "CollaborationApplicationFrames",
                column: "RequirementId");


            migrationBuilder.CreateIndex(
                name: "IX_CollaborationApplicationRequirements_ChannelId",
                table: "CollaborationApplicationRequirements",
                column: "ChannelId");


            migrationBuilder.CreateIndex(
                name: "IX_CollaborationApplicationRequirements_CollaborationProjectId",
                table: "CollaborationApplicationRequirements",
                column: "CollaborationProjectId");


            // For example, with joined collaboration J already logging photo P, inserting another
            // (J, P) row fails, while (J, Q) for another photo or (K, P) for another collaboration
            // succeeds.
            migrationBuilder.CreateIndex(
                name: "IX_CollaborationAutoUploadLogs_JoinedCollaborationId_PhotoId",
                table: "CollaborationAutoUploadLogs",
                columns: new[] { "JoinedCollaborationId", "PhotoId" },
                unique: true);


            // A plain index for filtering upload logs by Status. It does not stop many rows from
            // sharing one status.
            migrationBuilder.CreateIndex(
                name: "IX_CollaborationAutoUploadLogs_Status",
                table: "CollaborationAutoUploadLogs",
                column: "Status");


            migrationBuilder.CreateIndex(
                name: "IX_CollaborationExternalStateMaps_JoinedCollaborationId_LocalKind_LocalId",
                table: "CollaborationExternalStateMaps",
                columns: new[] { "JoinedCollaborationId", "LocalKind", "LocalId" },
                unique: true);


            // Two projects can never hold the same AstroKey. An insert or update that repeats one
            // fails with a constraint error.
            migrationBuilder.CreateIndex(
                name: "IX_CollaborationProjects_AstroKey",
                table: "CollaborationProjects",
                column: "AstroKey",
                unique: true);


            // Covers the SetNull foreign key on HostTelescopeId, so clearing it when a telescope
            // is deleted does not need a full table scan.
            migrationBuilder.CreateIndex(
                name: "IX_CollaborationProjects_HostTelescopeId",
                table: "CollaborationProjects",
                column: "HostTelescopeId");


            migrationBuilder.CreateIndex(
                name: "IX_CollaborationProjects_Status",
                table: "CollaborationProjects",
                column: "Status");


            migrationBuilder.CreateIndex(
                name: "IX_CollaborationProjects_TargetSpaceObjectId",
                table: "CollaborationProjects",
                column: "TargetSpaceObjectId");


            // A session can be linked to a given project only once, whatever the collaborator or
            // Type. The same session may still link to several different projects.
            migrationBuilder.CreateIndex(
                name: "IX_CollaborationSessions_CollaborationProjectId_SessionId",
                table: "CollaborationSessions",
                columns: new[] { "CollaborationProjectId", "SessionId" },
                unique: true);


            // Not unique, so a project may have many linked sessions of one Type. Because it leads
            // with CollaborationProjectId, it also serves lookups by project alone.
            migrationBuilder.CreateIndex(
                name: "IX_CollaborationSessions_CollaborationProjectId_Type",
                table: "CollaborationSessions",
                columns: new[] { "CollaborationProjectId", "Type" });


            migrationBuilder.CreateIndex(
                name: "IX_CollaborationSessions_CollaboratorId",
                table: "CollaborationSessions",
                column: "CollaboratorId");


            migrationBuilder.CreateIndex(
                name: "IX_CollaborationSessions_SessionId",
                table: "CollaborationSessions",
                column: "SessionId");


            migrationBuilder.CreateIndex(
                name: "IX_Collaborators_CollaborationProjectId",
                table: "Collaborators",
                column: "CollaborationProjectId");


            migrationBuilder.CreateIndex(
                name: "IX_Collaborators_ContributorTelescopeId",
                table: "Collaborators",
                column: "ContributorTelescopeId");


            // Unique across all collaborators, not only within one project, so the same token
            // cannot appear in two projects.
            migrationBuilder.CreateIndex(
                name: "IX_Collaborators_ReturnToken",
                table: "Collaborators",
                column: "ReturnToken",
                unique: true);


            // Unlike IX_CollaborationProjects_AstroKey, this index is not unique, so several
            // joined rows may share one AstroKey.
            migrationBuilder.CreateIndex(
                name: "IX_JoinedCollaborations_AstroKey",
                table: "JoinedCollaborations",
                column: "AstroKey");


            migrationBuilder.CreateIndex(
                name: "IX_JoinedCollaborations_IsActive",
                table: "JoinedCollaborations",
                column: "IsActive");


            migrationBuilder.CreateIndex(
                name: "IX_JoinedCollaborationScopeItems_JoinedCollaborationId",
                table: "JoinedCollaborationScopeItems",
                column: "JoinedCollaborationId");


            // The pair order matters: (T1, T2) and (T2, T1) are different keys to this index, so
            // both can be stored.
            migrationBuilder.CreateIndex(
                name: "IX_TelescopeCalibrationShares_TelescopeAId_TelescopeBId",
                table: "TelescopeCalibrationShares",
                columns: new[] { "TelescopeAId", "TelescopeBId" },
                unique: true);


            migrationBuilder.CreateIndex(
                name: "IX_TelescopeCalibrationShares_TelescopeBId",
                table: "TelescopeCalibrationShares",
                column: "TelescopeBId");


            // This index speeds up lookups by project although no foreign key exists on the
            // column.
            migrationBuilder.CreateIndex(
                name: "IX_UploadBatches_CollaborationProjectId",
                table: "UploadBatches",
                column: "CollaborationProjectId");


            migrationBuilder.CreateIndex(
                name: "IX_UploadBatches_Status",
                table: "UploadBatches",
                column: "Status");


            // Indexed for lookups by TusFileId but not unique, and null is allowed.
            migrationBuilder.CreateIndex(
                name: "IX_UploadFiles_TusFileId",
                table: "UploadFiles",
                column: "TusFileId");


            migrationBuilder.CreateIndex(
                name: "IX_UploadFiles_UploadBatchId",
                table: "UploadFiles",
                column: "UploadBatchId");


            // CreatedAt is a TEXT column, so this index orders values by their text. That matches
            // time order only when every value is written in one fixed format.
            migrationBuilder.CreateIndex(
                name: "IX_WorkTasks_CreatedAt",
                table: "WorkTasks",
                column: "CreatedAt");


            migrationBuilder.CreateIndex(
                name: "IX_WorkTasks_Status",
                table: "WorkTasks",
                column: "Status");


            // Supports lookups by type and correlation id together. It is not unique, so several
            // tasks may share one pair.
            migrationBuilder.CreateIndex(
                name: "IX_WorkTasks_Type_CorrelationId",
                table: "WorkTasks",
                columns: new[] { "Type", "CorrelationId" });

            // The dual-band channel that ReplaceDuoWithOscChannelFamily renames to OSC_HA_OIII.
            migrationBuilder.InsertData(
                table: "Channels",
                columns: new[] { "Id", "Code", "Description", "FilterName", "IsValid", "Name", "SortOrder" },
                columnTypes: new[] { "TEXT", "TEXT", "TEXT", "TEXT", "INTEGER", "TEXT", "INTEGER" },
                values: new object[] { new Guid("a1b2c3d4-0000-4000-8000-000000000009"), "DUO", "Dual-narrowband filter for one-shot-color cameras (e.g. Optolong L-eXtreme/L-Ultimate/L-eNhance, Antlia ALP-T, IDAS NBZ). Passes the Ha and OIII emission lines simultaneously; the frames are Bayer-matrix CFA like plain OSC, but carry emission-line signal that enables an HOO remap from the color stack. Map the filter's name to this channel so dual-band frames bucket separately from unfiltered OSC frames.", null, true, "Dual-Band (Ha+OIII)", 8 });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Removes the Channels row seeded at the end of Up, matched by its Id, with the key
            // given in the TEXT store type used for Guid keys throughout.
            migrationBuilder.DeleteData(
                table: "Channels",
                keyColumn: "Id",
                keyColumnType: "TEXT",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-000000000009"));

            // Leaf tables go first. The frames, auto-upload logs, state maps, collaboration
            // sessions, scope items, calibration shares, upload files and work tasks are
            // referenced by no table created in Up, so their drop order among themselves is free.
            migrationBuilder.DropTable(
                name: "CollaborationApplicationFrames");


            migrationBuilder.DropTable(
                name: "CollaborationAutoUploadLogs");


            migrationBuilder.DropTable(
                name: "CollaborationExternalStateMaps");


            migrationBuilder.DropTable(
                name: "CollaborationSessions");


            migrationBuilder.DropTable(
                name: "JoinedCollaborationScopeItems");


            migrationBuilder.DropTable(
                name: "TelescopeCalibrationShares");


            migrationBuilder.DropTable(
                name: "UploadFiles");


            migrationBuilder.DropTable(
                name: "WorkTasks");


            // Requirements and Collaborators can go only now, after the frames and collaboration
            // sessions that reference them are gone.
            migrationBuilder.DropTable(
                name: "CollaborationApplicationRequirements");


            migrationBuilder.DropTable(
                name: "Collaborators");


            // Dropped after the upload logs, state maps and scope items, each of which holds a
            // foreign key to it.
            migrationBuilder.DropTable(
                name: "JoinedCollaborations");


            // Dropped after UploadFiles, whose UploadBatchId points here.
            migrationBuilder.DropTable(
                name: "UploadBatches");


            // Dropped last among the new tables, once requirements, collaborators and
            // collaboration sessions no longer reference it.
            migrationBuilder.DropTable(
                name: "CollaborationProjects");


            // Indexes on the existing tables are dropped before the DropColumn calls below,
            // because a column cannot be removed while an index still names it.
            migrationBuilder.DropIndex(
                name: "IX_Stacks_CollaborationProjectId",
                table: "Stacks");


            migrationBuilder.DropIndex(
                name: "IX_Sessions_CollaborationProjectId",
                table: "Sessions");


            // The composite index is dropped here, before ExternalId is dropped and before the
            // single-column TelescopeId index is recreated at the end.
            migrationBuilder.DropIndex(
                name: "IX_Sessions_TelescopeId_ExternalId",
                table: "Sessions");


            migrationBuilder.DropIndex(
                name: "IX_Photos_DedupKey",
                table: "Photos");


            migrationBuilder.DropIndex(
                name: "IX_Photos_PhotoBucketId_ExternalId",
                table: "Photos");


            migrationBuilder.DropIndex(
                name: "IX_PhotoBuckets_SessionId_ExternalId",
                table: "PhotoBuckets");


            // From here, every column Up added is dropped. The data in them is lost, including
            // soft-delete flags, external ids, photo quality figures and metadata, so rolling back
            // past this step discards that information.
            migrationBuilder.DropColumn(
                name: "AutoDiscoveryEnabled",
                table: "UserSettings");


            migrationBuilder.DropColumn(
                name: "AutoSyncEnabled",
                table: "UserSettings");


            migrationBuilder.DropColumn(
                name: "FocalLengthTolerancePercent",
                table: "UserSettings");


            migrationBuilder.DropColumn(
                name: "OnboardingCompleted",
                table: "UserSettings");


            migrationBuilder.DropColumn(
                name: "SyncCutoffUtc",
                table: "UserSettings");


            migrationBuilder.DropColumn(
                name: "PixelSize",
                table: "Telescopes");


            migrationBuilder.DropColumn(
                name: "LastTelescopeFrameCapturedAt",
                table: "TelescopeControllers");


            migrationBuilder.DropColumn(
                name: "LastTelescopeId",
                table: "TelescopeControllers");


            migrationBuilder.DropColumn(
                name: "CollaborationProjectId",
                table: "Stacks");


            migrationBuilder.DropColumn(
                name: "DeletedAt",
                table: "Stacks");


            migrationBuilder.DropColumn(
                name: "EdgeCropping",
                table: "Stacks");


            // Dropping IsDeleted loses the soft-delete state, so stacks marked deleted become
            // ordinary rows again in the earlier schema.
            migrationBuilder.DropColumn(
                name: "IsDeleted",
                table: "Stacks");


            // Inclusion choices on light entries are lost together with the column.
            migrationBuilder.DropColumn(
                name: "IsIncluded",
                table: "StackLightEntries");


            migrationBuilder.DropColumn(
                name: "DeletedAt",
                table: "SpaceObjects");


            migrationBuilder.DropColumn(
                name: "IsDeleted",
                table: "SpaceObjects");


            // The Sessions columns go only after both of the Sessions indexes above have been
            // dropped.
            migrationBuilder.DropColumn(
                name: "CollaborationProjectId",
                table: "Sessions");


            migrationBuilder.DropColumn(
                name: "DeletedAt",
                table: "Sessions");


            migrationBuilder.DropColumn(
                name: "ExternalId",
                table: "Sessions");


            migrationBuilder.DropColumn(
                name: "IsDeleted",
                table: "Sessions");


            migrationBuilder.DropColumn(
                name: "IsExternallyManaged",
                table: "Sessions");


            migrationBuilder.DropColumn(
                name: "IsFeatured",
                table: "ProcessedPhotos");


            migrationBuilder.DropColumn(
                name: "DedupKey",
                table: "Photos");


            migrationBuilder.DropColumn(
                name: "DeletedAt",
                table: "Photos");


            migrationBuilder.DropColumn(
                name: "Eccentricity",
                table: "Photos");


            migrationBuilder.DropColumn(
                name: "ExternalId",
                table: "Photos");


            migrationBuilder.DropColumn(
                name: "Fwhm",
                table: "Photos");


            migrationBuilder.DropColumn(
                name: "IsDeleted",
                table: "Photos");


            migrationBuilder.DropColumn(
                name: "StarCount",
                table: "Photos");


            // The eight PhotoMetadata columns are dropped one by one, matching the eight added in
            // Up.
            migrationBuilder.DropColumn(
                name: "CameraModel",
                table: "PhotoMetadata");


            migrationBuilder.DropColumn(
                name: "DecDegrees",
                table: "PhotoMetadata");


            migrationBuilder.DropColumn(
                name: "FocalLengthMm",
                table: "PhotoMetadata");


            migrationBuilder.DropColumn(
                name: "FovRadiusDegrees",
                table: "PhotoMetadata");


            migrationBuilder.DropColumn(
                name: "PixelSizeMicrons",
                table: "PhotoMetadata");


            migrationBuilder.DropColumn(
                name: "RaDegrees",
                table: "PhotoMetadata");


            migrationBuilder.DropColumn(
                name: "SensorHeightPx",
                table: "PhotoMetadata");


            migrationBuilder.DropColumn(
                name: "SensorWidthPx",
                table: "PhotoMetadata");


            migrationBuilder.DropColumn(
                name: "DeletedAt",
                table: "PhotoBuckets");


            migrationBuilder.DropColumn(
                name: "ExternalId",
                table: "PhotoBuckets");


            migrationBuilder.DropColumn(
                name: "IsDeleted",
                table: "PhotoBuckets");


            migrationBuilder.DropColumn(
                name: "IsExternallyManaged",
                table: "PhotoBuckets");


            // Restores the required TelescopeId of the earlier schema. oldNullable: true records
            // that Up left the column optional, and a defaultValue is supplied along with the NOT
            // NULL rule.
            migrationBuilder.AlterColumn<Guid>(
                name: "TelescopeId",
                table: "Sessions",
                type: "TEXT",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"),
                oldClrType: typeof(Guid),
                oldType: "TEXT",
                oldNullable: true);


            // Recreated last, once ExternalId and the composite index are gone, which brings back
            // the single-column index that Up dropped first.
            migrationBuilder.CreateIndex(
                name: "IX_Sessions_TelescopeId",
                table: "Sessions",
                column: "TelescopeId");
        }
    }
}
