using System;
using IxvoRia.Api.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    [DbContext(typeof(IxvoRiaDbContext))]
    [Migration("20260625164840_SplitTelescopeController")]
    partial class SplitTelescopeController
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.5");

            modelBuilder.Entity("IxvoRia.Api.Models.Channel", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Code")
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<string>("FilterName")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsValid")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("Code")
                        .IsUnique()
                        .HasFilter("\"Code\" IS NOT NULL");

                    b.HasIndex("FilterName")
                        .IsUnique()
                        .HasFilter("\"FilterName\" IS NOT NULL");

                    b.ToTable("Channels");

                    b.HasData(
                        new
                        {
                            Id = new Guid("a1b2c3d4-0000-4000-8000-000000000001"),
                            Code = "L",
                            Description = "Broadband unfiltered light. Captures the full visible spectrum and provides the highest signal-to-noise; combined with R/G/B in LRGB workflows to drive detail and contrast.",
                            IsValid = true,
                            Name = "Luminance",
                            SortOrder = 0
                        },
                        new
                        {
                            Id = new Guid("a1b2c3d4-0000-4000-8000-000000000002"),
                            Code = "R",
                            Description = "Broadband red-channel filter (~600–700 nm). One of the three primary RGB channels for true-color imaging.",
                            IsValid = true,
                            Name = "Red",
                            SortOrder = 1
                        },
                        new
                        {
                            Id = new Guid("a1b2c3d4-0000-4000-8000-000000000003"),
                            Code = "G",
                            Description = "Broadband green-channel filter (~500–580 nm). One of the three primary RGB channels for true-color imaging.",
                            IsValid = true,
                            Name = "Green",
                            SortOrder = 2
                        },
                        new
                        {
                            Id = new Guid("a1b2c3d4-0000-4000-8000-000000000004"),
                            Code = "B",
                            Description = "Broadband blue-channel filter (~400–500 nm). One of the three primary RGB channels for true-color imaging.",
                            IsValid = true,
                            Name = "Blue",
                            SortOrder = 3
                        },
                        new
                        {
                            Id = new Guid("a1b2c3d4-0000-4000-8000-000000000005"),
                            Code = "Ha",
                            Description = "Narrowband filter centered on the 656.28 nm hydrogen-alpha emission line. Reveals ionised-hydrogen structure in nebulae; assigned to the green channel in the SHO (Hubble) palette and red in HOO.",
                            IsValid = true,
                            Name = "Hydrogen Alpha",
                            SortOrder = 4
                        },
                        new
                        {
                            Id = new Guid("a1b2c3d4-0000-4000-8000-000000000006"),
                            Code = "OIII",
                            Description = "Narrowband filter centered on the 500.7/495.9 nm doubly-ionised oxygen emission lines. Reveals planetary nebulae and the bluish cores of emission nebulae; blue in SHO/HOO palettes.",
                            IsValid = true,
                            Name = "Oxygen III",
                            SortOrder = 5
                        },
                        new
                        {
                            Id = new Guid("a1b2c3d4-0000-4000-8000-000000000007"),
                            Code = "SII",
                            Description = "Narrowband filter centered on the 671.6/673.1 nm singly-ionised sulfur emission lines. Reveals shock fronts and dense regions; red channel in the SHO (Hubble) palette.",
                            IsValid = true,
                            Name = "Sulfur II",
                            SortOrder = 6
                        },
                        new
                        {
                            Id = new Guid("a1b2c3d4-0000-4000-8000-000000000008"),
                            Code = "OSC",
                            Description = "Color CMOS sensor with a Bayer-matrix colour filter array bonded to the pixels — every exposure captures the full RGB image at once. Higher per-pixel noise and a fixed colour balance are the trade-off for not having to swap filters between the red, green, and blue sub-frames.",
                            IsValid = true,
                            Name = "One-Shot Color",
                            SortOrder = 7
                        });
                });

            modelBuilder.Entity("IxvoRia.Api.Models.ChannelRehomeRequest", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("FilterName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("RequestedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("TelescopeId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TelescopeId", "FilterName")
                        .IsUnique();

                    b.ToTable("ChannelRehomeRequests");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.LicenseInfo", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("ExpiresAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("InstallationId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("InstallationIdSignature")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsValid")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Kind")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastValidatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("LicenseKey")
                        .HasColumnType("TEXT");

                    b.Property<string>("Signature")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("TelescopeLimit")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("LicenseInfos");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Photo", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("CapturedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("DiscoveredAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("DownloadStatus")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DownloadedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("ErrorMessage")
                        .HasColumnType("TEXT");

                    b.Property<string>("FileName")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<long>("FileSizeBytes")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Filter")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<int?>("Gain")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsApproved")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsGainFromFits")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsGainManual")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsTemperatureFromFits")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsTemperatureManual")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LocalPath")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ManualChannelId")
                        .HasColumnType("TEXT");

                    b.Property<int>("MetadataStatus")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("PhotoBucketId")
                        .HasColumnType("TEXT");

                    b.Property<string>("RawFilter")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("SourcePath")
                        .IsRequired()
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("StackId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("SuppressIndexerOverrides")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Temperature")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ThumbnailPath")
                        .HasColumnType("TEXT");

                    b.Property<int>("ThumbnailStatus")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ManualChannelId");

                    b.HasIndex("SourcePath")
                        .IsUnique();

                    b.HasIndex("StackId");

                    b.HasIndex("DownloadStatus", "ThumbnailStatus");

                    b.HasIndex("PhotoBucketId", "DownloadStatus");

                    b.ToTable("Photos");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.PhotoBucket", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ChannelId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("DefaultDarkBucketId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("DefaultFlatBucketId")
                        .HasColumnType("TEXT");

                    b.Property<string>("EndedAt")
                        .HasColumnType("TEXT");

                    b.Property<double>("ExposureSeconds")
                        .HasColumnType("REAL");

                    b.Property<string>("Filter")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int?>("Gain")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsFilterFromFits")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsMasterBiasCalibrated")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsOsc")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("MasterBiasBucketId")
                        .HasColumnType("TEXT");

                    b.Property<string>("MasterPath")
                        .HasColumnType("TEXT");

                    b.Property<int?>("MasterPhotoCount")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PhotoType")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("SessionId")
                        .HasColumnType("TEXT");

                    b.Property<string>("StartedAt")
                        .HasColumnType("TEXT");

                    b.Property<int?>("TargetPhotos")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Temperature")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ChannelId");

                    b.HasIndex("SessionId", "PhotoType", "ChannelId", "ExposureSeconds");

                    b.ToTable("PhotoBuckets");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.PhotoMetadata", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("BayerPattern")
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<string>("Filter")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<int?>("Gain")
                        .HasColumnType("INTEGER");

                    b.Property<double>("IntegrationTimeSeconds")
                        .HasColumnType("REAL");

                    b.Property<double>("MaxExposureSeconds")
                        .HasColumnType("REAL");

                    b.Property<double>("MinExposureSeconds")
                        .HasColumnType("REAL");

                    b.Property<Guid>("PhotoId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("PhotoId")
                        .IsUnique();

                    b.ToTable("PhotoMetadata");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.PhotoShare", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ExpiresAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("PasswordHash")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("PhotoId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Token")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("UnlockToken")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("PhotoId");

                    b.HasIndex("Token")
                        .IsUnique();

                    b.ToTable("PhotoShares");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.ProcessedPhoto", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .HasColumnType("TEXT");

                    b.Property<string>("FileName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("FileSizeBytes")
                        .HasColumnType("INTEGER");

                    b.Property<string>("FitsPath")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("FullResPngPath")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("HdPngPath")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Height")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("SpaceObjectId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("StackId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ThumbnailPath")
                        .HasColumnType("TEXT");

                    b.Property<string>("UploadedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Width")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("SpaceObjectId");

                    b.HasIndex("StackId");

                    b.ToTable("ProcessedPhotos");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.ProcessedPhotoRun", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("CompletedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Error")
                        .HasColumnType("TEXT");

                    b.Property<string>("Palette")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ProcessedPhotoId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ProcessingLog")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("StackId")
                        .HasColumnType("TEXT");

                    b.Property<string>("StartedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ProcessedPhotoId");

                    b.HasIndex("StackId");

                    b.HasIndex("Status");

                    b.ToTable("ProcessedPhotoRuns");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.ProcessedPhotoShare", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<bool>("AllowFits")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("AllowFullPng")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("AllowHdPng")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ExpiresAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("PasswordHash")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ProcessedPhotoId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Token")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("UnlockToken")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ProcessedPhotoId");

                    b.HasIndex("Token")
                        .IsUnique();

                    b.ToTable("ProcessedPhotoShares");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Session", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("CompletedAt")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("DefaultBiasBucketId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Notes")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("ReindexRequestedAt")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("SpaceObjectId")
                        .HasColumnType("TEXT");

                    b.Property<string>("StartedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("TelescopeControllerId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("TelescopeId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TelescopeControllerId");

                    b.HasIndex("TelescopeId");

                    b.HasIndex("SpaceObjectId", "TelescopeId", "Status");

                    b.ToTable("Sessions");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.SessionBiasAssignment", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("BiasBucketId")
                        .HasColumnType("TEXT");

                    b.Property<int?>("Gain")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("SessionId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("BiasBucketId");

                    b.HasIndex("SessionId", "Gain");

                    b.ToTable("SessionBiasAssignments");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.SpaceObject", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("CommonName")
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Name")
                        .IsUnique();

                    b.ToTable("SpaceObjects");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Stack", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProcessingCompletedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("ProcessingError")
                        .HasColumnType("TEXT");

                    b.Property<string>("ProcessingLog")
                        .HasColumnType("TEXT");

                    b.Property<string>("ProcessingStage")
                        .HasColumnType("TEXT");

                    b.Property<string>("ProcessingStartedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("ProcessingStatus")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("RegistrationWarning")
                        .HasColumnType("TEXT");

                    b.Property<string>("ResultPath")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Stacks");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.StackBiasAssignment", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("BiasBucketId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("SessionId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("StackId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("BiasBucketId");

                    b.HasIndex("SessionId");

                    b.HasIndex("StackId", "SessionId")
                        .IsUnique();

                    b.ToTable("StackBiasAssignments");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.StackLightEntry", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<bool>("AutoAcceptNewPhotos")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("DarkBucketId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("FlatBucketId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("LightBucketId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("StackId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("DarkBucketId");

                    b.HasIndex("FlatBucketId");

                    b.HasIndex("LightBucketId");

                    b.HasIndex("StackId", "LightBucketId")
                        .IsUnique();

                    b.ToTable("StackLightEntries");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.StackLightEntryPhoto", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsApproved")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("PhotoId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("StackLightEntryId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("PhotoId");

                    b.HasIndex("StackLightEntryId", "PhotoId")
                        .IsUnique();

                    b.ToTable("StackLightEntryPhotos");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.StackShare", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ExpiresAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("PasswordHash")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("StackId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Token")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("UnlockToken")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("StackId");

                    b.HasIndex("Token")
                        .IsUnique();

                    b.ToTable("StackShares");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Telescope", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Alias")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("CameraModel")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int?>("FocalLength")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("TelescopeControllerId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TelescopeControllerId");

                    b.ToTable("Telescopes");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.TelescopeController", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Alias")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Hostname")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("IpAddress")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsOnline")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("JsonRpcEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<int>("JsonRpcPort")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LastSeenAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("MacAddress")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<bool>("RemoteAccessEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ShareName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Hostname")
                        .IsUnique();

                    b.ToTable("TelescopeControllers");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.TelescopeFilterMapping", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ChannelId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("FilterName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("TelescopeId")
                        .HasColumnType("TEXT");

                    b.Property<string>("UpdatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ChannelId");

                    b.HasIndex("TelescopeId", "FilterName")
                        .IsUnique();

                    b.ToTable("TelescopeFilterMappings");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.UserSettings", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Author")
                        .HasColumnType("TEXT");

                    b.Property<int?>("AutoDownloadWithinHours")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("CalibrationAutoGroupingHours")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("DiscoveryIntervalSeconds")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DownloadBasePath")
                        .HasColumnType("TEXT");

                    b.Property<bool>("MasterFileWipeCompleted")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MetadataVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("NetBirdApiToken")
                        .HasColumnType("TEXT");

                    b.Property<string>("NetBirdManagementUrl")
                        .HasColumnType("TEXT");

                    b.Property<string>("NetBirdSetupKey")
                        .HasColumnType("TEXT");

                    b.Property<string>("PasswordHash")
                        .HasColumnType("TEXT");

                    b.Property<bool>("PhotoFolderMigrationCompleted")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RemoteAccessConnectionLevel")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("RemoteAccessProvider")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int?>("ScanIntervalSeconds")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("SessionAutoGroupingHours")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SessionToken")
                        .HasColumnType("TEXT");

                    b.Property<string>("SmbPassword")
                        .HasColumnType("TEXT");

                    b.Property<string>("SmbShareName")
                        .HasColumnType("TEXT");

                    b.Property<string>("SmbUsername")
                        .HasColumnType("TEXT");

                    b.Property<string>("TailscaleApiToken")
                        .HasColumnType("TEXT");

                    b.Property<string>("TailscaleAuthKey")
                        .HasColumnType("TEXT");

                    b.Property<string>("TailscaleLoginServer")
                        .HasColumnType("TEXT");

                    b.Property<string>("TailscaleTailnet")
                        .HasColumnType("TEXT");

                    b.Property<int?>("TemperatureToleranceCelsius")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ThemeFont")
                        .HasColumnType("TEXT");

                    b.Property<string>("ThemePalette")
                        .HasColumnType("TEXT");

                    b.Property<int>("ThumbnailVersion")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("UserSettings");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Photo", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.Channel", "ManualChannel")
                        .WithMany()
                        .HasForeignKey("ManualChannelId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("IxvoRia.Api.Models.PhotoBucket", "PhotoBucket")
                        .WithMany("Photos")
                        .HasForeignKey("PhotoBucketId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("IxvoRia.Api.Models.Stack", "Stack")
                        .WithMany("ResultPhotos")
                        .HasForeignKey("StackId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("ManualChannel");

                    b.Navigation("PhotoBucket");

                    b.Navigation("Stack");

                });

            modelBuilder.Entity("IxvoRia.Api.Models.PhotoBucket", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.Channel", "Channel")
                        .WithMany()
                        .HasForeignKey("ChannelId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("IxvoRia.Api.Models.Session", "Session")
                        .WithMany("PhotoBuckets")
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Channel");

                    b.Navigation("Session");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.PhotoMetadata", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.Photo", "Photo")
                        .WithOne("Metadata")
                        .HasForeignKey("IxvoRia.Api.Models.PhotoMetadata", "PhotoId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Photo");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.PhotoShare", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.Photo", "Photo")
                        .WithMany("Shares")
                        .HasForeignKey("PhotoId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Photo");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.ProcessedPhoto", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.SpaceObject", "SpaceObject")
                        .WithMany()
                        .HasForeignKey("SpaceObjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("IxvoRia.Api.Models.Stack", "Stack")
                        .WithMany("ProcessedPhotos")
                        .HasForeignKey("StackId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("SpaceObject");

                    b.Navigation("Stack");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.ProcessedPhotoRun", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.ProcessedPhoto", "ProcessedPhoto")
                        .WithMany()
                        .HasForeignKey("ProcessedPhotoId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.HasOne("IxvoRia.Api.Models.Stack", "Stack")
                        .WithMany()
                        .HasForeignKey("StackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("ProcessedPhoto");

                    b.Navigation("Stack");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.ProcessedPhotoShare", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.ProcessedPhoto", "ProcessedPhoto")
                        .WithMany("Shares")
                        .HasForeignKey("ProcessedPhotoId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("ProcessedPhoto");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Session", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.SpaceObject", "SpaceObject")
                        .WithMany("Sessions")
                        .HasForeignKey("SpaceObjectId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("IxvoRia.Api.Models.TelescopeController", "TelescopeController")
                        .WithMany()
                        .HasForeignKey("TelescopeControllerId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("IxvoRia.Api.Models.Telescope", "Telescope")
                        .WithMany("Sessions")
                        .HasForeignKey("TelescopeId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("SpaceObject");

                    b.Navigation("Telescope");

                    b.Navigation("TelescopeController");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.SessionBiasAssignment", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.PhotoBucket", "BiasBucket")
                        .WithMany()
                        .HasForeignKey("BiasBucketId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("IxvoRia.Api.Models.Session", "Session")
                        .WithMany("BiasAssignments")
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("BiasBucket");

                    b.Navigation("Session");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.StackBiasAssignment", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.PhotoBucket", "BiasBucket")
                        .WithMany()
                        .HasForeignKey("BiasBucketId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.HasOne("IxvoRia.Api.Models.Session", "Session")
                        .WithMany()
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("IxvoRia.Api.Models.Stack", "Stack")
                        .WithMany("BiasAssignments")
                        .HasForeignKey("StackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("BiasBucket");

                    b.Navigation("Session");

                    b.Navigation("Stack");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.StackLightEntry", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.PhotoBucket", "DarkBucket")
                        .WithMany()
                        .HasForeignKey("DarkBucketId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.HasOne("IxvoRia.Api.Models.PhotoBucket", "FlatBucket")
                        .WithMany()
                        .HasForeignKey("FlatBucketId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.HasOne("IxvoRia.Api.Models.PhotoBucket", "LightBucket")
                        .WithMany()
                        .HasForeignKey("LightBucketId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("IxvoRia.Api.Models.Stack", "Stack")
                        .WithMany("LightEntries")
                        .HasForeignKey("StackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("DarkBucket");

                    b.Navigation("FlatBucket");

                    b.Navigation("LightBucket");

                    b.Navigation("Stack");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.StackLightEntryPhoto", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.Photo", "Photo")
                        .WithMany()
                        .HasForeignKey("PhotoId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("IxvoRia.Api.Models.StackLightEntry", "StackLightEntry")
                        .WithMany("EntryPhotos")
                        .HasForeignKey("StackLightEntryId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Photo");

                    b.Navigation("StackLightEntry");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.StackShare", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.Stack", "Stack")
                        .WithMany("Shares")
                        .HasForeignKey("StackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Stack");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Telescope", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.TelescopeController", "TelescopeController")
                        .WithMany("Telescopes")
                        .HasForeignKey("TelescopeControllerId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("TelescopeController");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.TelescopeFilterMapping", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.Channel", "Channel")
                        .WithMany()
                        .HasForeignKey("ChannelId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("IxvoRia.Api.Models.Telescope", "Telescope")
                        .WithMany()
                        .HasForeignKey("TelescopeId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Channel");

                    b.Navigation("Telescope");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Photo", b =>
                {
                    b.Navigation("Metadata");

                    b.Navigation("Shares");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.PhotoBucket", b =>
                {
                    b.Navigation("Photos");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.ProcessedPhoto", b =>
                {
                    b.Navigation("Shares");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Session", b =>
                {
                    b.Navigation("BiasAssignments");

                    b.Navigation("PhotoBuckets");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.SpaceObject", b =>
                {
                    b.Navigation("Sessions");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Stack", b =>
                {
                    b.Navigation("BiasAssignments");

                    b.Navigation("LightEntries");

                    b.Navigation("ProcessedPhotos");

                    b.Navigation("ResultPhotos");

                    b.Navigation("Shares");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.StackLightEntry", b =>
                {
                    b.Navigation("EntryPhotos");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Telescope", b =>
                {
                    b.Navigation("Sessions");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.TelescopeController", b =>
                {
                    b.Navigation("Telescopes");
                });
#pragma warning restore 612, 618
        }
    }
}
