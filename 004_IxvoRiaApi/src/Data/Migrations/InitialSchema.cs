/*
 * Builds the whole starting SQLite schema for a new database in one EF Core migration: twenty-one
 * tables, eight seeded filter channels and the indexes that queries and uniqueness rules rely on.
 * Up works in three passes. First it creates the tables, each principal table before any table
 * whose foreign key names it. Then it inserts the seed rows into Channels, and last it adds every
 * index, which needs its table to exist. Down drops the same twenty-one tables in reverse
 * dependency order. The declared delete actions decide what one delete takes with it: cascades
 * spread removals down from stacks, space objects and sessions, while restricted links to
 * channels, telescopes and light buckets make a delete fail while rows still point at the target.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    /// <summary>
    /// The schema that SplitTelescopeController starts from: its target model with telescopes
    /// still holding their connection columns (no TelescopeControllers table yet), so a new
    /// database migrates from empty through every later migration.
    /// </summary>
    [DbContext(typeof(IxvoRiaDbContext))]
    [Migration("20260601000000_InitialSchema")]
    public partial class InitialSchema : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // ChannelRehomeRequests has no foreign keys in or out. The database never checks its
            // TelescopeId against Telescopes, and deleting a telescope leaves these rows in place.
            // The unique index created later allows one row per (TelescopeId, FilterName) pair.
            // RequestedAt, like most timestamps in this schema, is a string column stored as TEXT,
            // so any ordering done in SQL compares text rather than dates.
            migrationBuilder.CreateTable(
                name: "ChannelRehomeRequests",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    FilterName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    RequestedAt = table.Column<string>(type: "TEXT", nullable: false),
                    TelescopeId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Guid keys are stored as TEXT by the SQLite provider. The same holds for
                    // every Guid column in the schema, including all foreign keys that point at
                    // these keys.
                    table.PrimaryKey("PK_ChannelRehomeRequests", x => x.Id);
                });


            // Each Channels row is a filter channel. Code and FilterName are optional, but where
            // present each must be unique through the filtered indexes created below. IsValid is a
            // bool stored as INTEGER 0 or 1. The maxLength values describe the model only; the
            // store type stays plain TEXT, so SQLite itself neither cuts nor rejects longer
            // strings.
            migrationBuilder.CreateTable(
                name: "Channels",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                    Description = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                    FilterName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    IsValid = table.Column<bool>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Channels", x => x.Id);
                });


            // The integer key carries the SQLite autoincrement annotation, so it becomes INTEGER
            // PRIMARY KEY AUTOINCREMENT and SQLite does not hand out the id of a deleted row
            // again. Nothing references this table, and it references nothing, so its rows can be
            // deleted without affecting any other table.
            migrationBuilder.CreateTable(
                name: "LicenseInfos",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ExpiresAt = table.Column<string>(type: "TEXT", nullable: false),
                    InstallationId = table.Column<string>(type: "TEXT", nullable: false),
                    InstallationIdSignature = table.Column<string>(type: "TEXT", nullable: false),
                    IsValid = table.Column<bool>(type: "INTEGER", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: true),
                    LastValidatedAt = table.Column<string>(type: "TEXT", nullable: true),
                    LicenseKey = table.Column<string>(type: "TEXT", nullable: true),
                    Signature = table.Column<string>(type: "TEXT", nullable: false),
                    TelescopeLimit = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LicenseInfos", x => x.Id);
                });


            // Name is required and, through IX_SpaceObjects_Name, unique; CommonName and
            // Description are optional. Deleting a space object cascades into ProcessedPhotos and
            // Sessions. Through sessions it reaches further down into buckets, photos and bias
            // assignments.
            migrationBuilder.CreateTable(
                name: "SpaceObjects",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CommonName = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SpaceObjects", x => x.Id);
                });


            // Stacks is the root of several cascade chains. Deleting a stack removes its
            // ProcessedPhotos, StackShares, ProcessedPhotoRuns, StackBiasAssignments and
            // StackLightEntries, and every Photos row whose StackId points at it. ProcessingStatus
            // is the only required processing column; the stage, start and end times, log, error,
            // warning and ResultPath may all be null.
            migrationBuilder.CreateTable(
                name: "Stacks",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ProcessingCompletedAt = table.Column<string>(type: "TEXT", nullable: true),
                    ProcessingError = table.Column<string>(type: "TEXT", nullable: true),
                    ProcessingLog = table.Column<string>(type: "TEXT", nullable: true),
                    ProcessingStage = table.Column<string>(type: "TEXT", nullable: true),
                    ProcessingStartedAt = table.Column<string>(type: "TEXT", nullable: true),
                    ProcessingStatus = table.Column<string>(type: "TEXT", nullable: false),
                    RegistrationWarning = table.Column<string>(type: "TEXT", nullable: true),
                    ResultPath = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Stacks", x => x.Id);
                });


            // UserSettings uses the same autoincrement integer key as LicenseInfos and has no
            // links to any other table. Most setting columns are nullable, so an unset setting
            // reads back as null rather than zero. Only six columns besides Id must always hold a
            // value: the two remote-access strings, MetadataVersion, ThumbnailVersion and the two
            // completion flags. Inserting a row without any of these fails.
            migrationBuilder.CreateTable(
                name: "UserSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Author = table.Column<string>(type: "TEXT", nullable: true),
                    AutoDownloadWithinHours = table.Column<int>(type: "INTEGER", nullable: true),
                    CalibrationAutoGroupingHours = table.Column<int>(type: "INTEGER", nullable: true),
                    DiscoveryIntervalSeconds = table.Column<int>(type: "INTEGER", nullable: true),
                    DownloadBasePath = table.Column<string>(type: "TEXT", nullable: true),
                    MasterFileWipeCompleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    MetadataVersion = table.Column<int>(type: "INTEGER", nullable: false),
                    NetBirdApiToken = table.Column<string>(type: "TEXT", nullable: true),
                    NetBirdManagementUrl = table.Column<string>(type: "TEXT", nullable: true),
                    NetBirdSetupKey = table.Column<string>(type: "TEXT", nullable: true),
                    PasswordHash = table.Column<string>(type: "TEXT", nullable: true),
                    PhotoFolderMigrationCompleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    RemoteAccessConnectionLevel = table.Column<string>(type: "TEXT", nullable: false),
                    RemoteAccessProvider = table.Column<string>(type: "TEXT", nullable: false),
                    ScanIntervalSeconds = table.Column<int>(type: "INTEGER", nullable: true),
                    SessionAutoGroupingHours = table.Column<int>(type: "INTEGER", nullable: true),
                    SessionToken = table.Column<string>(type: "TEXT", nullable: true),
                    SmbPassword = table.Column<string>(type: "TEXT", nullable: true),
                    SmbShareName = table.Column<string>(type: "TEXT", nullable: true),
                    SmbUsername = table.Column<string>(type: "TEXT", nullable: true),
                    TailscaleApiToken = table.Column<string>(type: "TEXT", nullable: true),
                    TailscaleAuthKey = table.Column<string>(type: "TEXT", nullable: true),
                    TailscaleLoginServer = table.Column<string>(type: "TEXT", nullable: true),
                    TailscaleTailnet = table.Column<string>(type: "TEXT", nullable: true),
                    TemperatureToleranceCelsius = table.Column<int>(type: "INTEGER", nullable: true),
                    ThemeFont = table.Column<string>(type: "TEXT", nullable: true),
                    ThemePalette = table.Column<string>(type: "TEXT", nullable: true),
                    ThumbnailVersion = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserSettings", x => x.Id);
                });


            // Every processed photo must belong to a space object, while StackId is optional. Both
            // links cascade, so the row disappears with its space object or, when StackId is set,
            // with its stack. A row whose StackId is null can only be reached by cascade through
            // its space object. FileSizeBytes is a long, stored as a 64-bit SQLite INTEGER.
            migrationBuilder.CreateTable(
                name: "ProcessedPhotos",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SpaceObjectId = table.Column<Guid>(type: "TEXT", nullable: false),
                    StackId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    FileName = table.Column<string>(type: "TEXT", nullable: false),
                    FileSizeBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    FitsPath = table.Column<string>(type: "TEXT", nullable: false),
                    FullResPngPath = table.Column<string>(type: "TEXT", nullable: false),
                    HdPngPath = table.Column<string>(type: "TEXT", nullable: false),
                    Height = table.Column<int>(type: "INTEGER", nullable: false),
                    ThumbnailPath = table.Column<string>(type: "TEXT", nullable: true),
                    UploadedAt = table.Column<string>(type: "TEXT", nullable: false),
                    Width = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProcessedPhotos", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ProcessedPhotos_SpaceObjects_SpaceObjectId",
                        column: x => x.SpaceObjectId,
                        principalTable: "SpaceObjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ProcessedPhotos_Stacks_StackId",
                        column: x => x.StackId,
                        principalTable: "Stacks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });


            // A share belongs to exactly one stack and is deleted with it. Token and UnlockToken
            // are required and capped at 64 characters in the model. Only Token gets a unique
            // index, so two shares may hold the same UnlockToken but never the same Token.
            migrationBuilder.CreateTable(
                name: "StackShares",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    StackId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                    ExpiresAt = table.Column<string>(type: "TEXT", nullable: true),
                    PasswordHash = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Token = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    UnlockToken = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StackShares", x => x.Id);
                    table.ForeignKey(
                        name: "FK_StackShares_Stacks_StackId",
                        column: x => x.StackId,
                        principalTable: "Stacks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });


            // Hostname is optional but unique through IX_Telescopes_Hostname. SQLite treats NULLs
            // as distinct in a unique index, so any number of telescopes may have no hostname,
            // while two with the same hostname string are rejected. JsonRpcPort and the three
            // flags are required, so every insert must supply them.
            migrationBuilder.CreateTable(
                name: "Telescopes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Alias = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Type = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    Hostname = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    IpAddress = table.Column<string>(type: "TEXT", nullable: true),
                    MacAddress = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    IsOnline = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastSeenAt = table.Column<string>(type: "TEXT", nullable: true),
                    ShareName = table.Column<string>(type: "TEXT", nullable: false),
                    IsManual = table.Column<bool>(type: "INTEGER", nullable: false),
                    RemoteAccessEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    JsonRpcEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    JsonRpcPort = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Telescopes", x => x.Id);
                });

            // A run always belongs to a stack and may point at a processed photo. The two links
            // behave differently on delete. Removing the stack deletes the run. Removing the
            // processed photo only sets ProcessedPhotoId to null, so the run keeps its Status,
            // Palette, timestamps and log.
            migrationBuilder.CreateTable(
                name: "ProcessedPhotoRuns",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProcessedPhotoId = table.Column<Guid>(type: "TEXT", nullable: true),
                    StackId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompletedAt = table.Column<string>(type: "TEXT", nullable: true),
                    Error = table.Column<string>(type: "TEXT", nullable: true),
                    Palette = table.Column<string>(type: "TEXT", nullable: false),
                    ProcessingLog = table.Column<string>(type: "TEXT", nullable: true),
                    StartedAt = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProcessedPhotoRuns", x => x.Id);
                    // SetNull needs ProcessedPhotoId to be nullable, as it is above; on a required
                    // column the database could not clear the reference.
                    table.ForeignKey(
                        name: "FK_ProcessedPhotoRuns_ProcessedPhotos_ProcessedPhotoId",
                        column: x => x.ProcessedPhotoId,
                        principalTable: "ProcessedPhotos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    table.ForeignKey(
                        name: "FK_ProcessedPhotoRuns_Stacks_StackId",
                        column: x => x.StackId,
                        principalTable: "Stacks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });


            // The three Allow flags are required INTEGER 0 or 1 values and must be given on
            // insert. Token and UnlockToken carry no maxLength in the model. Token is still unique
            // through IX_ProcessedPhotoShares_Token. PasswordHash and ExpiresAt are optional, and
            // the share is deleted with its processed photo.
            migrationBuilder.CreateTable(
                name: "ProcessedPhotoShares",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProcessedPhotoId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AllowFits = table.Column<bool>(type: "INTEGER", nullable: false),
                    AllowFullPng = table.Column<bool>(type: "INTEGER", nullable: false),
                    AllowHdPng = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                    ExpiresAt = table.Column<string>(type: "TEXT", nullable: true),
                    PasswordHash = table.Column<string>(type: "TEXT", nullable: true),
                    Token = table.Column<string>(type: "TEXT", nullable: false),
                    UnlockToken = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProcessedPhotoShares", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ProcessedPhotoShares_ProcessedPhotos_ProcessedPhotoId",
                        column: x => x.ProcessedPhotoId,
                        principalTable: "ProcessedPhotos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });


            // A session must name a telescope and may name a space object. ReindexRequestedAt is
            // declared as DateTimeOffset, while the other dates here are string columns; all are
            // stored as TEXT. DefaultBiasBucketId has no foreign key, so the database does not
            // check it against PhotoBuckets and leaves it unchanged when that bucket is deleted.
            migrationBuilder.CreateTable(
                name: "Sessions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SpaceObjectId = table.Column<Guid>(type: "TEXT", nullable: true),
                    TelescopeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompletedAt = table.Column<string>(type: "TEXT", nullable: true),
                    DefaultBiasBucketId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    ReindexRequestedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    StartedAt = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Sessions", x => x.Id);
                    // Even though SpaceObjectId is optional, the link cascades. Deleting the space
                    // object deletes its sessions, and with them their buckets, photos and bias
                    // assignments. Sessions with a null SpaceObjectId are not touched.
                    table.ForeignKey(
                        name: "FK_Sessions_SpaceObjects_SpaceObjectId",
                        column: x => x.SpaceObjectId,
                        principalTable: "SpaceObjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict means deleting a telescope fails while any session still references
                    // it. Its sessions must be removed or moved to another telescope first.
                    table.ForeignKey(
                        name: "FK_Sessions_Telescopes_TelescopeId",
                        column: x => x.TelescopeId,
                        principalTable: "Telescopes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });


            // TelescopeFilterMappings links a telescope and a FilterName string to a channel. The
            // unique index below allows each name once per telescope. Telescope A may map Ha once
            // and telescope B may map Ha as well, but a second Ha row for A is rejected.
            migrationBuilder.CreateTable(
                name: "TelescopeFilterMappings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ChannelId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TelescopeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                    FilterName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    UpdatedAt = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TelescopeFilterMappings", x => x.Id);
                    // Restrict on the channel side means a channel that any mapping points at
                    // cannot be deleted. The telescope side cascades, so mappings are removed with
                    // their telescope.
                    table.ForeignKey(
                        name: "FK_TelescopeFilterMappings_Channels_ChannelId",
                        column: x => x.ChannelId,
                        principalTable: "Channels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_TelescopeFilterMappings_Telescopes_TelescopeId",
                        column: x => x.TelescopeId,
                        principalTable: "Telescopes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });


            // Each bucket belongs to one session and may be tied to a channel.
            // DefaultDarkBucketId, DefaultFlatBucketId and MasterBiasBucketId hold ids of buckets
            // but have no foreign key. The database neither checks them nor clears them when the
            // named bucket is deleted. ExposureSeconds is a REAL, and PhotoType is a required
            // INTEGER.
            migrationBuilder.CreateTable(
                name: "PhotoBuckets",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ChannelId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SessionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DefaultDarkBucketId = table.Column<Guid>(type: "TEXT", nullable: true),
                    DefaultFlatBucketId = table.Column<Guid>(type: "TEXT", nullable: true),
                    EndedAt = table.Column<string>(type: "TEXT", nullable: true),
                    ExposureSeconds = table.Column<double>(type: "REAL", nullable: false),
                    Filter = table.Column<string>(type: "TEXT", nullable: false),
                    Gain = table.Column<int>(type: "INTEGER", nullable: true),
                    IsFilterFromFits = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsMasterBiasCalibrated = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsOsc = table.Column<bool>(type: "INTEGER", nullable: false),
                    MasterBiasBucketId = table.Column<Guid>(type: "TEXT", nullable: true),
                    MasterPath = table.Column<string>(type: "TEXT", nullable: true),
                    MasterPhotoCount = table.Column<int>(type: "INTEGER", nullable: true),
                    PhotoType = table.Column<int>(type: "INTEGER", nullable: false),
                    StartedAt = table.Column<string>(type: "TEXT", nullable: true),
                    TargetPhotos = table.Column<int>(type: "INTEGER", nullable: true),
                    Temperature = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PhotoBuckets", x => x.Id);
                    // A channel still used by any bucket cannot be deleted. Buckets whose
                    // ChannelId is null do not block anything.
                    table.ForeignKey(
                        name: "FK_PhotoBuckets_Channels_ChannelId",
                        column: x => x.ChannelId,
                        principalTable: "Channels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Deleting a session deletes all its buckets. That in turn deletes their
                    // photos, their SessionBiasAssignments and the StackLightEntryPhotos of those
                    // photos, and clears dark and flat references in stack entries.
                    table.ForeignKey(
                        name: "FK_PhotoBuckets_Sessions_SessionId",
                        column: x => x.SessionId,
                        principalTable: "Sessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });


            // A photo may belong to a bucket, to a stack, or to neither, since PhotoBucketId and
            // StackId are both nullable. Deleting either parent deletes the photo. SourcePath is
            // required and unique, so recording a second photo with an existing SourcePath fails.
            // DownloadStatus, MetadataStatus and ThumbnailStatus are required INTEGER columns.
            migrationBuilder.CreateTable(
                name: "Photos",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ManualChannelId = table.Column<Guid>(type: "TEXT", nullable: true),
                    PhotoBucketId = table.Column<Guid>(type: "TEXT", nullable: true),
                    StackId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CapturedAt = table.Column<string>(type: "TEXT", nullable: true),
                    DiscoveredAt = table.Column<string>(type: "TEXT", nullable: false),
                    DownloadStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    DownloadedAt = table.Column<string>(type: "TEXT", nullable: true),
                    ErrorMessage = table.Column<string>(type: "TEXT", nullable: true),
                    FileName = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    FileSizeBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    Filter = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Gain = table.Column<int>(type: "INTEGER", nullable: true),
                    IsApproved = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsGainFromFits = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsGainManual = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsTemperatureFromFits = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsTemperatureManual = table.Column<bool>(type: "INTEGER", nullable: false),
                    LocalPath = table.Column<string>(type: "TEXT", nullable: true),
                    MetadataStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    RawFilter = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    SourcePath = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                    SuppressIndexerOverrides = table.Column<bool>(type: "INTEGER", nullable: false),
                    Temperature = table.Column<int>(type: "INTEGER", nullable: true),
                    ThumbnailPath = table.Column<string>(type: "TEXT", nullable: true),
                    ThumbnailStatus = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Photos", x => x.Id);
                    // ManualChannelId is restricted. A channel that any photo names here cannot be
                    // deleted until those photos clear or change it.
                    table.ForeignKey(
                        name: "FK_Photos_Channels_ManualChannelId",
                        column: x => x.ManualChannelId,
                        principalTable: "Channels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade from PhotoBuckets means that removing a bucket also removes each
                    // photo in it, along with that photo's metadata, shares and stack entry links.
                    table.ForeignKey(
                        name: "FK_Photos_PhotoBuckets_PhotoBucketId",
                        column: x => x.PhotoBucketId,
                        principalTable: "PhotoBuckets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_Photos_Stacks_StackId",
                        column: x => x.StackId,
                        principalTable: "Stacks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });


            // SessionBiasAssignments links a session to a bias bucket with an optional Gain. Both
            // links cascade, so the row goes when either the session or the bucket goes. Its index
            // on (SessionId, Gain) is not unique, so the schema allows two rows for the same
            // session and gain.
            migrationBuilder.CreateTable(
                name: "SessionBiasAssignments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    BiasBucketId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SessionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Gain = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SessionBiasAssignments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_SessionBiasAssignments_PhotoBuckets_BiasBucketId",
                        column: x => x.BiasBucketId,
                        principalTable: "PhotoBuckets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_SessionBiasAssignments_Sessions_SessionId",
                        column: x => x.SessionId,
                        principalTable: "Sessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });


            // The unique index below allows only one row per stack and session. BiasBucketId is
            // optional and is set to null when its bucket is deleted, so the row survives without
            // a bias bucket. Deleting the stack or the session deletes the row.
            migrationBuilder.CreateTable(
                name: "StackBiasAssignments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    BiasBucketId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SessionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    StackId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StackBiasAssignments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_StackBiasAssignments_PhotoBuckets_BiasBucketId",
                        column: x => x.BiasBucketId,
                        principalTable: "PhotoBuckets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    table.ForeignKey(
                        name: "FK_StackBiasAssignments_Sessions_SessionId",
                        column: x => x.SessionId,
                        principalTable: "Sessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_StackBiasAssignments_Stacks_StackId",
                        column: x => x.StackId,
                        principalTable: "Stacks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });


            // StackLightEntries ties a stack to one required light bucket and to optional dark and
            // flat buckets. The unique (StackId, LightBucketId) index lets each light bucket
            // appear once per stack, though the same bucket may serve several stacks.
            // AutoAcceptNewPhotos is a required flag.
            migrationBuilder.CreateTable(
                name: "StackLightEntries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    DarkBucketId = table.Column<Guid>(type: "TEXT", nullable: true),
                    FlatBucketId = table.Column<Guid>(type: "TEXT", nullable: true),
                    LightBucketId = table.Column<Guid>(type: "TEXT", nullable: false),
                    StackId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AutoAcceptNewPhotos = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StackLightEntries", x => x.Id);
                    // The dark and flat links set to null, so deleting a dark or flat bucket keeps
                    // the entry and only clears that reference.
                    table.ForeignKey(
                        name: "FK_StackLightEntries_PhotoBuckets_DarkBucketId",
                        column: x => x.DarkBucketId,
                        principalTable: "PhotoBuckets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    table.ForeignKey(
                        name: "FK_StackLightEntries_PhotoBuckets_FlatBucketId",
                        column: x => x.FlatBucketId,
                        principalTable: "PhotoBuckets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // Restrict on the light bucket reaches upward because Sessions cascade into
                    // PhotoBuckets. Deleting a session, or a space object whose sessions own such
                    // a bucket, fails while the entry exists. Deleting the stack first removes the
                    // entry by cascade and lifts the block.
                    table.ForeignKey(
                        name: "FK_StackLightEntries_PhotoBuckets_LightBucketId",
                        column: x => x.LightBucketId,
                        principalTable: "PhotoBuckets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_StackLightEntries_Stacks_StackId",
                        column: x => x.StackId,
                        principalTable: "Stacks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });


            // The unique IX_PhotoMetadata_PhotoId allows at most one metadata row per photo, and
            // that row is deleted with its photo. The minimum, maximum and integration times are
            // required REAL values, so a row cannot be written without all three.
            migrationBuilder.CreateTable(
                name: "PhotoMetadata",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    PhotoId = table.Column<Guid>(type: "TEXT", nullable: false),
                    BayerPattern = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                    Filter = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Gain = table.Column<int>(type: "INTEGER", nullable: true),
                    IntegrationTimeSeconds = table.Column<double>(type: "REAL", nullable: false),
                    MaxExposureSeconds = table.Column<double>(type: "REAL", nullable: false),
                    MinExposureSeconds = table.Column<double>(type: "REAL", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PhotoMetadata", x => x.Id);
                    table.ForeignKey(
                        name: "FK_PhotoMetadata_Photos_PhotoId",
                        column: x => x.PhotoId,
                        principalTable: "Photos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });


            // PhotoShares has the same layout and length caps as StackShares but is attached to a
            // single photo and deleted with it. Token is unique within PhotoShares only, so the
            // same string may still appear as a token in StackShares or ProcessedPhotoShares.
            migrationBuilder.CreateTable(
                name: "PhotoShares",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    PhotoId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                    ExpiresAt = table.Column<string>(type: "TEXT", nullable: true),
                    PasswordHash = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Token = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    UnlockToken = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PhotoShares", x => x.Id);
                    table.ForeignKey(
                        name: "FK_PhotoShares_Photos_PhotoId",
                        column: x => x.PhotoId,
                        principalTable: "Photos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });


            // StackLightEntryPhotos joins entries and photos and has its own IsApproved flag,
            // separate from Photos.IsApproved. The unique (StackLightEntryId, PhotoId) index lets
            // a photo appear once per entry but in any number of entries. The row is deleted with
            // either its photo or its entry.
            migrationBuilder.CreateTable(
                name: "StackLightEntryPhotos",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    PhotoId = table.Column<Guid>(type: "TEXT", nullable: false),
                    StackLightEntryId = table.Column<Guid>(type: "TEXT", nullable: false),
                    IsApproved = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StackLightEntryPhotos", x => x.Id);
                    table.ForeignKey(
                        name: "FK_StackLightEntryPhotos_Photos_PhotoId",
                        column: x => x.PhotoId,
                        principalTable: "Photos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_StackLightEntryPhotos_StackLightEntries_StackLightEntryId",
                        column: x => x.StackLightEntryId,
                        principalTable: "StackLightEntries",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });


            // Seeds the eight standard channels with fixed Guid ids, so their keys are the same in
            // every database this migration builds. Each seeded row has a Code, a null FilterName
            // and IsValid true, and SortOrder runs 0 to 7 in the order shown. The codes must stay
            // distinct. Because IX_Channels_Code is created after this insert, a duplicate here
            // makes the index creation fail rather than the insert itself.
            migrationBuilder.InsertData(
                table: "Channels",
                columns: new[] { "Id", "Code", "Description", "FilterName", "IsValid", "Name", "SortOrder" },
                columnTypes: new[] { "TEXT", "TEXT", "TEXT", "TEXT", "INTEGER", "TEXT", "INTEGER" },
                values: new object[,]
                {
                    { new Guid("a1b2c3d4-0000-4000-8000-000000000001"), "L", "Broadband unfiltered light. Captures the full visible spectrum and provides the highest signal-to-noise; combined with R/G/B in LRGB workflows to drive detail and contrast.", null, true, "Luminance", 0 },
                    { new Guid("a1b2c3d4-0000-4000-8000-000000000002"), "R", "Broadband red-channel filter (~600–700 nm). One of the three primary RGB channels for true-color imaging.", null, true, "Red", 1 },
                    { new Guid("a1b2c3d4-0000-4000-8000-000000000003"), "G", "Broadband green-channel filter (~500–580 nm). One of the three primary RGB channels for true-color imaging.", null, true, "Green", 2 },
                    { new Guid("a1b2c3d4-0000-4000-8000-000000000004"), "B", "Broadband blue-channel filter (~400–500 nm). One of the three primary RGB channels for true-color imaging.", null, true, "Blue", 3 },
                    { new Guid("a1b2c3d4-0000-4000-8000-000000000005"), "Ha", "Narrowband filter centered on the 656.28 nm hydrogen-alpha emission line. Reveals ionised-hydrogen structure in nebulae; assigned to the green channel in the SHO (Hubble) palette and red in HOO.", null, true, "Hydrogen Alpha", 4 },
                    { new Guid("a1b2c3d4-0000-4000-8000-000000000006"), "OIII", "Narrowband filter centered on the 500.7/495.9 nm doubly-ionised oxygen emission lines. Reveals planetary nebulae and the bluish cores of emission nebulae; blue in SHO/HOO palettes.", null, true, "Oxygen III", 5 },
                    { new Guid("a1b2c3d4-0000-4000-8000-000000000007"), "SII", "Narrowband filter centered on the 671.6/673.1 nm singly-ionised sulfur emission lines. Reveals shock fronts and dense regions; red channel in the SHO (Hubble) palette.", null, true, "Sulfur II", 6 },
                    { new Guid("a1b2c3d4-0000-4000-8000-000000000008"), "OSC", "Color CMOS sensor with a Bayer-matrix colour filter array bonded to the pixels — every exposure captures the full RGB image at once. Higher per-pixel noise and a fixed colour balance are the trade-off for not having to swap filters between the red, green, and blue sub-frames.", null, true, "One-Shot Color", 7 }
                });


            // Unique pair: a second request for the same telescope and filter name fails, while
            // the same filter name under another telescope is allowed.
            migrationBuilder.CreateIndex(
                name: "IX_ChannelRehomeRequests_TelescopeId_FilterName",
                table: "ChannelRehomeRequests",
                columns: new[] { "TelescopeId", "FilterName" },
                unique: true);


            // Filtered unique index: only rows with a non-null Code take part. Any number of
            // channels may leave Code null, but a second channel with Code Ha is rejected because
            // the seed already uses it.
            migrationBuilder.CreateIndex(
                name: "IX_Channels_Code",
                table: "Channels",
                column: "Code",
                unique: true,
                filter: "\"Code\" IS NOT NULL");


            // FilterName uses the same filter pattern. All eight seeded rows have it null, so they
            // never collide here.
            migrationBuilder.CreateIndex(
                name: "IX_Channels_FilterName",
                table: "Channels",
                column: "FilterName",
                unique: true,
                filter: "\"FilterName\" IS NOT NULL");


            // Plain index for the restricted ChannelId link. The composite bucket index below
            // cannot serve it, because ChannelId is not its leading column.
            migrationBuilder.CreateIndex(
                name: "IX_PhotoBuckets_ChannelId",
                table: "PhotoBuckets",
                column: "ChannelId");


            // This non-unique composite index also serves lookups by SessionId alone, since that
            // is its leading column, so the SessionId foreign key gets no separate index. Being
            // non-unique, it allows two buckets with the same session, type, channel and exposure.
            migrationBuilder.CreateIndex(
                name: "IX_PhotoBuckets_SessionId_PhotoType_ChannelId_ExposureSeconds",
                table: "PhotoBuckets",
                columns: new[] { "SessionId", "PhotoType", "ChannelId", "ExposureSeconds" });


            // Unique on PhotoId, making the link from a photo to its metadata one-to-one at most.
            migrationBuilder.CreateIndex(
                name: "IX_PhotoMetadata_PhotoId",
                table: "PhotoMetadata",
                column: "PhotoId",
                unique: true);


            // Serves filters on DownloadStatus alone or on both statuses together. ThumbnailStatus
            // alone cannot use it, since it is the second column.
            migrationBuilder.CreateIndex(
                name: "IX_Photos_DownloadStatus_ThumbnailStatus",
                table: "Photos",
                columns: new[] { "DownloadStatus", "ThumbnailStatus" });


            // Index for the restricted ManualChannelId link, so the check on a channel delete can
            // find referencing photos without scanning all of Photos.
            migrationBuilder.CreateIndex(
                name: "IX_Photos_ManualChannelId",
                table: "Photos",
                column: "ManualChannelId");


            // Leads with PhotoBucketId, so it serves both the bucket foreign key and lookups of a
            // bucket's photos by DownloadStatus.
            migrationBuilder.CreateIndex(
                name: "IX_Photos_PhotoBucketId_DownloadStatus",
                table: "Photos",
                columns: new[] { "PhotoBucketId", "DownloadStatus" });


            // SourcePath is compared with SQLite's default binary collation. Two paths that differ
            // only in letter case therefore count as different and can both be stored.
            migrationBuilder.CreateIndex(
                name: "IX_Photos_SourcePath",
                table: "Photos",
                column: "SourcePath",
                unique: true);


            // Index for the StackId link, which a stack delete uses to find the photos it must
            // cascade into.
            migrationBuilder.CreateIndex(
                name: "IX_Photos_StackId",
                table: "Photos",
                column: "StackId");


            // Not unique, so one photo can have several shares, each with its own token.
            migrationBuilder.CreateIndex(
                name: "IX_PhotoShares_PhotoId",
                table: "PhotoShares",
                column: "PhotoId");


            // Unique within PhotoShares: inserting a share whose Token already exists there fails.
            migrationBuilder.CreateIndex(
                name: "IX_PhotoShares_Token",
                table: "PhotoShares",
                column: "Token",
                unique: true);


            // Index on the SetNull link, used to find the runs to clear when a processed photo is
            // deleted.
            migrationBuilder.CreateIndex(
                name: "IX_ProcessedPhotoRuns_ProcessedPhotoId",
                table: "ProcessedPhotoRuns",
                column: "ProcessedPhotoId");


            migrationBuilder.CreateIndex(
                name: "IX_ProcessedPhotoRuns_StackId",
                table: "ProcessedPhotoRuns",
                column: "StackId");


            // Non-unique index on Status for finding runs by status; many runs may share one
            // status value.
            migrationBuilder.CreateIndex(
                name: "IX_ProcessedPhotoRuns_Status",
                table: "ProcessedPhotoRuns",
                column: "Status");


            migrationBuilder.CreateIndex(
                name: "IX_ProcessedPhotos_SpaceObjectId",
                table: "ProcessedPhotos",
                column: "SpaceObjectId");


            // Index for the nullable StackId link of ProcessedPhotos, used when a stack delete
            // cascades into them.
            migrationBuilder.CreateIndex(
                name: "IX_ProcessedPhotos_StackId",
                table: "ProcessedPhotos",
                column: "StackId");


            // Not unique, so a processed photo can have several shares at once.
            migrationBuilder.CreateIndex(
                name: "IX_ProcessedPhotoShares_ProcessedPhotoId",
                table: "ProcessedPhotoShares",
                column: "ProcessedPhotoId");


            // Unique within ProcessedPhotoShares, so a duplicate Token is rejected on insert.
            migrationBuilder.CreateIndex(
                name: "IX_ProcessedPhotoShares_Token",
                table: "ProcessedPhotoShares",
                column: "Token",
                unique: true);


            // Index for the cascading BiasBucketId link, used to find the assignments to delete
            // with a bucket.
            migrationBuilder.CreateIndex(
                name: "IX_SessionBiasAssignments_BiasBucketId",
                table: "SessionBiasAssignments",
                column: "BiasBucketId");


            // Non-unique and leading with SessionId, so it also covers the session foreign key. It
            // allows several rows per session and Gain, including several with a null Gain.
            migrationBuilder.CreateIndex(
                name: "IX_SessionBiasAssignments_SessionId_Gain",
                table: "SessionBiasAssignments",
                columns: new[] { "SessionId", "Gain" });


            // Leads with SpaceObjectId, so it serves the space object foreign key. TelescopeId is
            // only its second column, which is why lookups by telescope need the separate index
            // below.
            migrationBuilder.CreateIndex(
                name: "IX_Sessions_SpaceObjectId_TelescopeId_Status",
                table: "Sessions",
                columns: new[] { "SpaceObjectId", "TelescopeId", "Status" });


            migrationBuilder.CreateIndex(
                name: "IX_Sessions_TelescopeId",
                table: "Sessions",
                column: "TelescopeId");


            // Unique Name: creating a second space object with an existing name fails.
            migrationBuilder.CreateIndex(
                name: "IX_SpaceObjects_Name",
                table: "SpaceObjects",
                column: "Name",
                unique: true);


            migrationBuilder.CreateIndex(
                name: "IX_StackBiasAssignments_BiasBucketId",
                table: "StackBiasAssignments",
                column: "BiasBucketId");


            // Separate SessionId index, since SessionId is only the second column of the unique
            // pair below and would not cover the session foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_StackBiasAssignments_SessionId",
                table: "StackBiasAssignments",
                column: "SessionId");


            // Gives each stack at most one bias assignment per session; its leading StackId also
            // covers the stack foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_StackBiasAssignments_StackId_SessionId",
                table: "StackBiasAssignments",
                columns: new[] { "StackId", "SessionId" },
                unique: true);


            migrationBuilder.CreateIndex(
                name: "IX_StackLightEntries_DarkBucketId",
                table: "StackLightEntries",
                column: "DarkBucketId");


            migrationBuilder.CreateIndex(
                name: "IX_StackLightEntries_FlatBucketId",
                table: "StackLightEntries",
                column: "FlatBucketId");


            // LightBucketId gets its own index because it is only second in the unique pair below;
            // the Restrict check on a bucket delete uses it.
            migrationBuilder.CreateIndex(
                name: "IX_StackLightEntries_LightBucketId",
                table: "StackLightEntries",
                column: "LightBucketId");


            // Unique pair that also serves the StackId foreign key through its leading column.
            migrationBuilder.CreateIndex(
                name: "IX_StackLightEntries_StackId_LightBucketId",
                table: "StackLightEntries",
                columns: new[] { "StackId", "LightBucketId" },
                unique: true);


            migrationBuilder.CreateIndex(
                name: "IX_StackLightEntryPhotos_PhotoId",
                table: "StackLightEntryPhotos",
                column: "PhotoId");


            // Leading StackLightEntryId covers the entry foreign key, and PhotoId has its own
            // index above.
            migrationBuilder.CreateIndex(
                name: "IX_StackLightEntryPhotos_StackLightEntryId_PhotoId",
                table: "StackLightEntryPhotos",
                columns: new[] { "StackLightEntryId", "PhotoId" },
                unique: true);


            migrationBuilder.CreateIndex(
                name: "IX_StackShares_StackId",
                table: "StackShares",
                column: "StackId");


            // Unique within StackShares, so no two stack shares carry the same Token.
            migrationBuilder.CreateIndex(
                name: "IX_StackShares_Token",
                table: "StackShares",
                column: "Token",
                unique: true);


            migrationBuilder.CreateIndex(
                name: "IX_TelescopeFilterMappings_ChannelId",
                table: "TelescopeFilterMappings",
                column: "ChannelId");


            // Leading TelescopeId covers the telescope foreign key. ChannelId has its own index
            // above for the Restrict check on channel deletes.
            migrationBuilder.CreateIndex(
                name: "IX_TelescopeFilterMappings_TelescopeId_FilterName",
                table: "TelescopeFilterMappings",
                columns: new[] { "TelescopeId", "FilterName" },
                unique: true);


            // Apart from its primary key, this is the only index on Telescopes; SQLite's distinct
            // NULLs let many rows leave Hostname empty.
            migrationBuilder.CreateIndex(
                name: "IX_Telescopes_Hostname",
                table: "Telescopes",
                column: "Hostname",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dependent tables go first, so no table is dropped while another still references it.
            migrationBuilder.DropTable(
                name: "StackLightEntryPhotos");

            migrationBuilder.DropTable(
                name: "PhotoShares");

            migrationBuilder.DropTable(
                name: "PhotoMetadata");

            migrationBuilder.DropTable(
                name: "StackLightEntries");

            migrationBuilder.DropTable(
                name: "StackBiasAssignments");

            migrationBuilder.DropTable(
                name: "SessionBiasAssignments");

            // Photos is dropped only after PhotoMetadata, PhotoShares and StackLightEntryPhotos,
            // which reference it, and before PhotoBuckets, Stacks and Channels, which it
            // references.
            migrationBuilder.DropTable(
                name: "Photos");

            // PhotoBuckets comes after every table that references it: Photos, StackLightEntries,
            // StackBiasAssignments and SessionBiasAssignments.
            migrationBuilder.DropTable(
                name: "PhotoBuckets");

            migrationBuilder.DropTable(
                name: "TelescopeFilterMappings");

            // Sessions is dropped after PhotoBuckets and both bias assignment tables, and before
            // Telescopes and SpaceObjects, which it references.
            migrationBuilder.DropTable(
                name: "Sessions");

            migrationBuilder.DropTable(
                name: "ProcessedPhotoShares");

            migrationBuilder.DropTable(
                name: "ProcessedPhotoRuns");

            // Telescopes comes after Sessions and TelescopeFilterMappings, the two tables with
            // foreign keys to it.
            migrationBuilder.DropTable(
                name: "Telescopes");

            migrationBuilder.DropTable(
                name: "StackShares");

            // ProcessedPhotos is dropped only after its shares and runs are gone.
            migrationBuilder.DropTable(
                name: "ProcessedPhotos");

            migrationBuilder.DropTable(
                name: "UserSettings");

            // Stacks comes after all six tables that reference it: ProcessedPhotos, StackShares,
            // ProcessedPhotoRuns, Photos, StackBiasAssignments and StackLightEntries.
            migrationBuilder.DropTable(
                name: "Stacks");

            migrationBuilder.DropTable(
                name: "SpaceObjects");

            migrationBuilder.DropTable(
                name: "LicenseInfos");

            // Channels goes after PhotoBuckets, Photos and TelescopeFilterMappings. Its seeded
            // rows are removed with the table, so Down needs no separate delete for them.
            migrationBuilder.DropTable(
                name: "Channels");

            // ChannelRehomeRequests has no foreign keys in either direction, so its place in this
            // order does not matter; the same holds for UserSettings and LicenseInfos.
            migrationBuilder.DropTable(
                name: "ChannelRehomeRequests");
        }
    }
}
