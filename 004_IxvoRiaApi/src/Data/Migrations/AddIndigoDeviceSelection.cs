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
    [Migration("20260805201927_AddIndigoDeviceSelection")]
    public class AddIndigoDeviceSelection : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "IndigoDevicesJson",
                table: "TelescopeControllers",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "IndigoDevicesJson",
                table: "TelescopeControllers");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.5");

            modelBuilder.Entity("IxvoRia.Api.Models.Channel", b =>
                {
                    b.Property<System.Guid>("Id")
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
                            Id = new System.Guid("a1b2c3d4-0000-4000-8000-000000000001"),
                            Code = "L",
                            Description = "Broadband unfiltered light. Captures the full visible spectrum and provides the highest signal-to-noise; combined with R/G/B in LRGB workflows to drive detail and contrast.",
                            IsValid = true,
                            Name = "Luminance",
                            SortOrder = 0
                        },
                        new
                        {
                            Id = new System.Guid("a1b2c3d4-0000-4000-8000-000000000002"),
                            Code = "R",
                            Description = "Broadband red-channel filter (~600–700 nm). One of the three primary RGB channels for true-color imaging.",
                            IsValid = true,
                            Name = "Red",
                            SortOrder = 1
                        },
                        new
                        {
                            Id = new System.Guid("a1b2c3d4-0000-4000-8000-000000000003"),
                            Code = "G",
                            Description = "Broadband green-channel filter (~500–580 nm). One of the three primary RGB channels for true-color imaging.",
                            IsValid = true,
                            Name = "Green",
                            SortOrder = 2
                        },
                        new
                        {
                            Id = new System.Guid("a1b2c3d4-0000-4000-8000-000000000004"),
                            Code = "B",
                            Description = "Broadband blue-channel filter (~400–500 nm). One of the three primary RGB channels for true-color imaging.",
                            IsValid = true,
                            Name = "Blue",
                            SortOrder = 3
                        },
                        new
                        {
                            Id = new System.Guid("a1b2c3d4-0000-4000-8000-000000000005"),
                            Code = "Ha",
                            Description = "Narrowband filter centered on the 656.28 nm hydrogen-alpha emission line. Reveals ionised-hydrogen structure in nebulae; assigned to the green channel in the SHO (Hubble) palette and red in HOO.",
                            IsValid = true,
                            Name = "Hydrogen Alpha",
                            SortOrder = 4
                        },
                        new
                        {
                            Id = new System.Guid("a1b2c3d4-0000-4000-8000-000000000006"),
                            Code = "OIII",
                            Description = "Narrowband filter centered on the 500.7/495.9 nm doubly-ionised oxygen emission lines. Reveals planetary nebulae and the bluish cores of emission nebulae; blue in SHO/HOO palettes.",
                            IsValid = true,
                            Name = "Oxygen III",
                            SortOrder = 5
                        },
                        new
                        {
                            Id = new System.Guid("a1b2c3d4-0000-4000-8000-000000000007"),
                            Code = "SII",
                            Description = "Narrowband filter centered on the 671.6/673.1 nm singly-ionised sulfur emission lines. Reveals shock fronts and dense regions; red channel in the SHO (Hubble) palette.",
                            IsValid = true,
                            Name = "Sulfur II",
                            SortOrder = 6
                        },
                        new
                        {
                            Id = new System.Guid("a1b2c3d4-0000-4000-8000-000000000008"),
                            Code = "OSC_RGB",
                            Description = "Ordinary one-shot-color imaging: no filter, or a broadband / light-pollution filter (UV-IR cut, L-Pro, CLS). The colour filter array on the sensor captures the full RGB image in every exposure. This is where an OSC frame lands when its filter isn't mapped to anything more specific. Frames stay Bayer-matrix CFA and stack to a single debayered colour master.",
                            IsValid = true,
                            Name = "OSC · RGB",
                            SortOrder = 7
                        },
                        new
                        {
                            Id = new System.Guid("a1b2c3d4-0000-4000-8000-000000000009"),
                            Code = "OSC_HA_OIII",
                            Description = "Dual-narrowband filter on a colour camera, passing hydrogen-alpha (656.3 nm) and oxygen-III (500.7/495.9 nm) — by far the most common dual-band: Optolong L-eXtreme and L-Ultimate, IDAS NBZ, Antlia ALP-T, Askar Colour Magic D1, SVBony SV220. Stacking does NOT debayer these frames: the Bayer sub-pixels are split into half-resolution mono band image(s), which stack as ordinary mono channels and feed the normal palettes. No demosaic interpolation smears one line into another. Ha lands in the red sub-pixels and OIII in green/blue, which is what makes the HOO remap possible.",
                            IsValid = true,
                            Name = "OSC · Ha + OIII",
                            SortOrder = 8
                        },
                        new
                        {
                            Id = new System.Guid("a1b2c3d4-0000-4000-8000-00000000000a"),
                            Code = "OSC_HA",
                            Description = "Single hydrogen-alpha narrowband filter (656.3 nm) on a colour camera. Only the red sub-pixels see meaningful signal. Stacking does NOT debayer these frames: the Bayer sub-pixels are split into half-resolution mono band image(s), which stack as ordinary mono channels and feed the normal palettes. No demosaic interpolation smears one line into another.",
                            IsValid = true,
                            Name = "OSC · Ha",
                            SortOrder = 9
                        },
                        new
                        {
                            Id = new System.Guid("a1b2c3d4-0000-4000-8000-00000000000b"),
                            Code = "OSC_OIII",
                            Description = "Single oxygen-III narrowband filter (500.7/495.9 nm) on a colour camera. Signal falls in the green and blue sub-pixels. Stacking does NOT debayer these frames: the Bayer sub-pixels are split into half-resolution mono band image(s), which stack as ordinary mono channels and feed the normal palettes. No demosaic interpolation smears one line into another.",
                            IsValid = true,
                            Name = "OSC · OIII",
                            SortOrder = 10
                        },
                        new
                        {
                            Id = new System.Guid("a1b2c3d4-0000-4000-8000-00000000000c"),
                            Code = "OSC_SII",
                            Description = "Single sulfur-II narrowband filter (671.6/673.1 nm) on a colour camera. Signal falls in the red sub-pixels, close to Ha. Stacking does NOT debayer these frames: the Bayer sub-pixels are split into half-resolution mono band image(s), which stack as ordinary mono channels and feed the normal palettes. No demosaic interpolation smears one line into another.",
                            IsValid = true,
                            Name = "OSC · SII",
                            SortOrder = 11
                        },
                        new
                        {
                            Id = new System.Guid("a1b2c3d4-0000-4000-8000-00000000000d"),
                            Code = "OSC_HB",
                            Description = "Single hydrogen-beta narrowband filter (486.1 nm) on a colour camera. Signal falls in the blue sub-pixels. Frames stay Bayer-matrix CFA and stack to a single debayered colour master.",
                            IsValid = true,
                            Name = "OSC · Hb",
                            SortOrder = 12
                        },
                        new
                        {
                            Id = new System.Guid("a1b2c3d4-0000-4000-8000-00000000000e"),
                            Code = "OSC_SII_OIII",
                            Description = "Dual-narrowband filter passing sulfur-II (671.6 nm) and oxygen-III (500.7 nm) on a colour camera — the red/blue pairing used as the second half of a two-filter SHO set (e.g. Askar Colour Magic D2 pairs with a Ha+OIII filter). Stacking does NOT debayer these frames: the Bayer sub-pixels are split into half-resolution mono band image(s), which stack as ordinary mono channels and feed the normal palettes. No demosaic interpolation smears one line into another.",
                            IsValid = true,
                            Name = "OSC · SII + OIII",
                            SortOrder = 13
                        },
                        new
                        {
                            Id = new System.Guid("a1b2c3d4-0000-4000-8000-00000000000f"),
                            Code = "OSC_HA_HB",
                            Description = "Dual-narrowband filter passing both hydrogen lines, Ha (656.3 nm) and Hb (486.1 nm), on a colour camera. Stacking does NOT debayer these frames: the Bayer sub-pixels are split into half-resolution mono band image(s), which stack as ordinary mono channels and feed the normal palettes. No demosaic interpolation smears one line into another.",
                            IsValid = true,
                            Name = "OSC · Ha + Hb",
                            SortOrder = 14
                        },
                        new
                        {
                            Id = new System.Guid("a1b2c3d4-0000-4000-8000-000000000010"),
                            Code = "OSC_SII_HB",
                            Description = "Dual-narrowband filter passing sulfur-II (671.6 nm) and hydrogen-beta (486.1 nm) on a colour camera. Stacking does NOT debayer these frames: the Bayer sub-pixels are split into half-resolution mono band image(s), which stack as ordinary mono channels and feed the normal palettes. No demosaic interpolation smears one line into another.",
                            IsValid = true,
                            Name = "OSC · SII + Hb",
                            SortOrder = 15
                        },
                        new
                        {
                            Id = new System.Guid("a1b2c3d4-0000-4000-8000-000000000011"),
                            Code = "OSC_HA_SII",
                            Description = "Dual-narrowband filter passing hydrogen-alpha (656.3 nm) and sulfur-II (671.6 nm) on a colour camera. Both lines fall in the red sub-pixels and cannot be separated by debayering alone. Frames stay Bayer-matrix CFA and stack to a single debayered colour master.",
                            IsValid = true,
                            Name = "OSC · Ha + SII",
                            SortOrder = 16
                        },
                        new
                        {
                            Id = new System.Guid("a1b2c3d4-0000-4000-8000-000000000012"),
                            Code = "OSC_OIII_HB",
                            Description = "Dual-narrowband filter passing oxygen-III (500.7 nm) and hydrogen-beta (486.1 nm) on a colour camera — two closely spaced blue-green lines. Stacking does NOT debayer these frames: the Bayer sub-pixels are split into half-resolution mono band image(s), which stack as ordinary mono channels and feed the normal palettes. No demosaic interpolation smears one line into another.",
                            IsValid = true,
                            Name = "OSC · OIII + Hb",
                            SortOrder = 17
                        },
                        new
                        {
                            Id = new System.Guid("a1b2c3d4-0000-4000-8000-000000000013"),
                            Code = "OSC_HA_OIII_SII",
                            Description = "Tri-band filter passing the three classic SHO lines — Ha (656.3 nm), OIII (500.7 nm) and SII (671.6 nm) — on a colour camera. Frames stay Bayer-matrix CFA and stack to a single debayered colour master. Ha and SII share the red sub-pixels, so a true SHO separation is not possible from one frame; an HOO remap is.",
                            IsValid = true,
                            Name = "OSC · Ha + OIII + SII",
                            SortOrder = 18
                        },
                        new
                        {
                            Id = new System.Guid("a1b2c3d4-0000-4000-8000-000000000014"),
                            Code = "OSC_HA_OIII_HB",
                            Description = "Tri-band filter passing Ha (656.3 nm), OIII (500.7 nm) and Hb (486.1 nm) on a colour camera — the Optolong L-eNhance and Radian Triad class. Stacking does NOT debayer these frames: the Bayer sub-pixels are split into half-resolution mono band image(s), which stack as ordinary mono channels and feed the normal palettes. No demosaic interpolation smears one line into another.",
                            IsValid = true,
                            Name = "OSC · Ha + OIII + Hb",
                            SortOrder = 19
                        },
                        new
                        {
                            Id = new System.Guid("a1b2c3d4-0000-4000-8000-000000000015"),
                            Code = "OSC_HA_OIII_SII_HB",
                            Description = "Quad-band filter passing Ha (656.3 nm), OIII (500.7 nm), SII (671.6 nm) and Hb (486.1 nm) on a colour camera — the Optolong L-Quad Enhance and Radian Triad Ultra class. Frames stay Bayer-matrix CFA and stack to a single debayered colour master.",
                            IsValid = true,
                            Name = "OSC · Ha + OIII + SII + Hb",
                            SortOrder = 20
                        },
                        new
                        {
                            Id = new System.Guid("a1b2c3d4-0000-4000-8000-000000000016"),
                            Code = "OSC_MULTIBAND_OTHER",
                            Description = "Catch-all for a multiband filter on a colour camera whose passbands aren't one of the listed combinations. Frames stay Bayer-matrix CFA and stack to a single debayered colour master. Use it so the frames still bucket apart from ordinary RGB captures; the OSC palettes treat it as dual-band-capable.",
                            IsValid = true,
                            Name = "OSC · other multiband",
                            SortOrder = 21
                        });
                });

            modelBuilder.Entity("IxvoRia.Api.Models.ChannelRehomeRequest", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("FilterName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("RequestedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TelescopeId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TelescopeId", "FilterName")
                        .IsUnique();

                    b.ToTable("ChannelRehomeRequests");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.CollaborationApplicationFrame", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("CollaboratorId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("DeclaredFileName")
                        .IsRequired()
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("PhotoId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("RequirementId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("CollaboratorId");

                    b.HasIndex("PhotoId");

                    b.HasIndex("RequirementId");

                    b.ToTable("CollaborationApplicationFrames");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.CollaborationApplicationRequirement", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("ChannelId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("CollaborationProjectId")
                        .HasColumnType("TEXT");

                    b.Property<int>("DisplayOrder")
                        .HasColumnType("INTEGER");

                    b.Property<string>("FrameType")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ChannelId");

                    b.HasIndex("CollaborationProjectId");

                    b.ToTable("CollaborationApplicationRequirements");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.CollaborationAutoUploadLog", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<int>("Attempts")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("HostBucketId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("JoinedCollaborationId")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastError")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("PhotoId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("SessionId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("UploadedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Status");

                    b.HasIndex("JoinedCollaborationId", "PhotoId")
                        .IsUnique();

                    b.ToTable("CollaborationAutoUploadLogs");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.CollaborationExternalStateMap", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("HostId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("JoinedCollaborationId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("LocalId")
                        .HasColumnType("TEXT");

                    b.Property<string>("LocalKind")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("JoinedCollaborationId", "LocalKind", "LocalId")
                        .IsUnique();

                    b.ToTable("CollaborationExternalStateMaps");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.CollaborationProject", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("AccessMode")
                        .IsRequired()
                        .HasMaxLength(30)
                        .HasColumnType("TEXT");

                    b.Property<bool>("AllowIntegratedContributors")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("AllowWebContributors")
                        .HasColumnType("INTEGER");

                    b.Property<string>("AstroKey")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ExpiresAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("HostDisplayName")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("HostTelescopeId")
                        .HasColumnType("TEXT");

                    b.Property<double>("InterestRadiusDegrees")
                        .HasColumnType("REAL");

                    b.Property<string>("ProjectName")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("RadiusPreset")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<double>("TargetDecDegrees")
                        .HasColumnType("REAL");

                    b.Property<double>("TargetRaDegrees")
                        .HasColumnType("REAL");

                    b.Property<System.Guid?>("TargetSpaceObjectId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AstroKey")
                        .IsUnique();

                    b.HasIndex("HostTelescopeId");

                    b.HasIndex("Status");

                    b.HasIndex("TargetSpaceObjectId");

                    b.ToTable("CollaborationProjects");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.CollaborationSession", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("CollaborationProjectId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("CollaboratorId")
                        .HasColumnType("TEXT");

                    b.Property<string>("LinkedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("SessionId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("CollaboratorId");

                    b.HasIndex("SessionId");

                    b.HasIndex("CollaborationProjectId", "SessionId")
                        .IsUnique();

                    b.HasIndex("CollaborationProjectId", "Type");

                    b.ToTable("CollaborationSessions");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Collaborator", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("ApplicationDeclineReason")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<string>("ApplicationReviewedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("ApplicationStatus")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("ApplicationSubmittedAt")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("CollaborationProjectId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("ContributorTelescopeId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ContributorType")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("DisplayName")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<string>("JoinedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("LastContributedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("RemoteInstallationId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("ReturnToken")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("SubmissionStatus")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("SubmittedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("CollaborationProjectId");

                    b.HasIndex("ContributorTelescopeId");

                    b.HasIndex("ReturnToken")
                        .IsUnique();

                    b.ToTable("Collaborators");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.JoinedCollaboration", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("AccessMode")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("ApplicationDeclineReason")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<string>("ApplicationStatus")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("AstroKey")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<bool>("AutoUploadNewData")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DataScope")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<bool>("HasSubmitted")
                        .HasColumnType("INTEGER");

                    b.Property<string>("HostDisplayName")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("TEXT");

                    b.Property<string>("HostPublicBaseUrl")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<string>("HostReturnToken")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<double>("InterestRadiusDegrees")
                        .HasColumnType("REAL");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<string>("JoinedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("LastExternalSyncAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastSyncedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Mode")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("MyDisplayName")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("TEXT");

                    b.Property<string>("MyTelescopePrefillName")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProjectName")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<double>("TargetDecDegrees")
                        .HasColumnType("REAL");

                    b.Property<double>("TargetRaDegrees")
                        .HasColumnType("REAL");

                    b.HasKey("Id");

                    b.HasIndex("AstroKey");

                    b.HasIndex("IsActive");

                    b.ToTable("JoinedCollaborations");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.JoinedCollaborationScopeItem", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("JoinedCollaborationId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("LocalId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("JoinedCollaborationId");

                    b.ToTable("JoinedCollaborationScopeItems");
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
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("CapturedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("DedupKey")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTimeOffset?>("DeletedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("DiscoveredAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("DownloadStatus")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DownloadedAt")
                        .HasColumnType("TEXT");

                    b.Property<double?>("Eccentricity")
                        .HasColumnType("REAL");

                    b.Property<string>("ErrorMessage")
                        .HasColumnType("TEXT");

                    b.Property<string>("ExternalId")
                        .HasMaxLength(64)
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

                    b.Property<double?>("Fwhm")
                        .HasColumnType("REAL");

                    b.Property<int?>("Gain")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsApproved")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsDeleted")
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

                    b.Property<System.Guid?>("ManualChannelId")
                        .HasColumnType("TEXT");

                    b.Property<int>("MetadataStatus")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid?>("PhotoBucketId")
                        .HasColumnType("TEXT");

                    b.Property<string>("RawFilter")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("SequenceStepRunId")
                        .HasColumnType("TEXT");

                    b.Property<string>("SourcePath")
                        .IsRequired()
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("StackId")
                        .HasColumnType("TEXT");

                    b.Property<int?>("StarCount")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("SuppressIndexerOverrides")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Temperature")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ThumbnailPath")
                        .HasColumnType("TEXT");

                    b.Property<int>("ThumbnailStatus")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("DedupKey");

                    b.HasIndex("ManualChannelId");

                    b.HasIndex("SequenceStepRunId");

                    b.HasIndex("SourcePath")
                        .IsUnique();

                    b.HasIndex("StackId");

                    b.HasIndex("DownloadStatus", "ThumbnailStatus");

                    b.HasIndex("PhotoBucketId", "DownloadStatus");

                    b.HasIndex("PhotoBucketId", "ExternalId");

                    b.ToTable("Photos");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.PhotoBucket", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("ChannelId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("DefaultDarkBucketId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("DefaultFlatBucketId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTimeOffset?>("DeletedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("EndedAt")
                        .HasColumnType("TEXT");

                    b.Property<double>("ExposureSeconds")
                        .HasColumnType("REAL");

                    b.Property<string>("ExternalId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("Filter")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int?>("Gain")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsExternallyManaged")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsFilterFromFits")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsMasterBiasCalibrated")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsOsc")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid?>("MasterBiasBucketId")
                        .HasColumnType("TEXT");

                    b.Property<string>("MasterPath")
                        .HasColumnType("TEXT");

                    b.Property<int?>("MasterPhotoCount")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PhotoType")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("SessionId")
                        .HasColumnType("TEXT");

                    b.Property<string>("StartedAt")
                        .HasColumnType("TEXT");

                    b.Property<int?>("TargetPhotos")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Temperature")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ChannelId");

                    b.HasIndex("SessionId", "ExternalId");

                    b.HasIndex("SessionId", "PhotoType", "ChannelId", "ExposureSeconds");

                    b.ToTable("PhotoBuckets");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.PhotoMetadata", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("BayerPattern")
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<string>("CameraModel")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<double?>("DecDegrees")
                        .HasColumnType("REAL");

                    b.Property<string>("Filter")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<int?>("FocalLengthMm")
                        .HasColumnType("INTEGER");

                    b.Property<double?>("FovRadiusDegrees")
                        .HasColumnType("REAL");

                    b.Property<int?>("Gain")
                        .HasColumnType("INTEGER");

                    b.Property<double>("IntegrationTimeSeconds")
                        .HasColumnType("REAL");

                    b.Property<double>("MaxExposureSeconds")
                        .HasColumnType("REAL");

                    b.Property<double>("MinExposureSeconds")
                        .HasColumnType("REAL");

                    b.Property<System.Guid>("PhotoId")
                        .HasColumnType("TEXT");

                    b.Property<double?>("PixelSizeMicrons")
                        .HasColumnType("REAL");

                    b.Property<double?>("RaDegrees")
                        .HasColumnType("REAL");

                    b.Property<int?>("SensorHeightPx")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("SensorWidthPx")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("PhotoId")
                        .IsUnique();

                    b.ToTable("PhotoMetadata");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.PhotoShare", b =>
                {
                    b.Property<System.Guid>("Id")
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

                    b.Property<System.Guid>("PhotoId")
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
                    b.Property<System.Guid>("Id")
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

                    b.Property<bool>("IsFeatured")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("SpaceObjectId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("StackId")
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
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("CompletedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Error")
                        .HasColumnType("TEXT");

                    b.Property<string>("Palette")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("ProcessedPhotoId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ProcessingLog")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("StackId")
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
                    b.Property<System.Guid>("Id")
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

                    b.Property<System.Guid>("ProcessedPhotoId")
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

            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.Sequence", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("CanvasJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("SchemaVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("UpdatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Sequences");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.SequenceInstance", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("CompletedAt")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("ControllerId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("DebugMode")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DebugStateJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("DefinitionSnapshotJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("DesiredState")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnType("TEXT");

                    b.Property<string>("ErrorMessage")
                        .HasColumnType("TEXT");

                    b.Property<string>("InputValuesJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("NextItemId")
                        .HasColumnType("TEXT");

                    b.Property<string>("OutputValuesJson")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("SequenceId")
                        .HasColumnType("TEXT");

                    b.Property<string>("SequenceName")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("StartedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("TelescopeId")
                        .HasColumnType("TEXT");

                    b.Property<string>("TelescopeName")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("TelescopeType")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("VariablesJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("SequenceId");

                    b.HasIndex("Status");

                    b.ToTable("SequenceInstances");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.SequenceItem", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("ActionTypeId")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<double>("CanvasX")
                        .HasColumnType("REAL");

                    b.Property<double>("CanvasY")
                        .HasColumnType("REAL");

                    b.Property<string>("ConfigJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("DisplayName")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsBreakpoint")
                        .HasColumnType("INTEGER");

                    b.Property<string>("OnError")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<int>("RetryCount")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RetryDelaySeconds")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("SequenceId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("SequenceId");

                    b.ToTable("SequenceItems");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.SequenceItemBinding", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Direction")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnType("TEXT");

                    b.Property<string>("LiteralJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("ParameterName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("SequenceItemId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("VariableId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("VariableId");

                    b.HasIndex("SequenceItemId", "Direction", "ParameterName")
                        .IsUnique();

                    b.ToTable("SequenceItemBindings");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.SequenceLink", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("FromItemId")
                        .HasColumnType("TEXT");

                    b.Property<string>("FromPort")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasMaxLength(30)
                        .HasDefaultValue("Out");

                    b.Property<System.Guid>("SequenceId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("ToItemId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ToPort")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasMaxLength(30)
                        .HasDefaultValue("In");

                    b.HasKey("Id");

                    b.HasIndex("SequenceId");

                    b.HasIndex("ToItemId");

                    b.HasIndex("FromItemId", "FromPort")
                        .IsUnique();

                    b.ToTable("SequenceLinks");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.SequenceStepRun", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("ActionTypeId")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<int>("Attempt")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CheckpointJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("ChosenOutPort")
                        .HasMaxLength(30)
                        .HasColumnType("TEXT");

                    b.Property<string>("CompletedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("DisplayName")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ErrorMessage")
                        .HasColumnType("TEXT");

                    b.Property<string>("InputsJson")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("InstanceId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("ItemId")
                        .HasColumnType("TEXT");

                    b.Property<string>("OutputsJson")
                        .HasColumnType("TEXT");

                    b.Property<int>("Seq")
                        .HasColumnType("INTEGER");

                    b.Property<string>("StartedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("VariableWritesJson")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("InstanceId", "ItemId");

                    b.HasIndex("InstanceId", "Seq")
                        .IsUnique();

                    b.ToTable("SequenceStepRuns");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.SequenceVariable", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("DefaultValueJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<string>("DisplayName")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("Scope")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("SequenceId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("SequenceId", "Name")
                        .IsUnique();

                    b.ToTable("SequenceVariables");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Session", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("CollaborationProjectId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CompletedAt")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("DefaultBiasBucketId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTimeOffset?>("DeletedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("ExternalId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsExternallyManaged")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Notes")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTimeOffset?>("ReindexRequestedAt")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("SpaceObjectId")
                        .HasColumnType("TEXT");

                    b.Property<string>("StartedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid?>("TelescopeControllerId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("TelescopeId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("CollaborationProjectId");

                    b.HasIndex("TelescopeControllerId");

                    b.HasIndex("TelescopeId", "ExternalId");

                    b.HasIndex("SpaceObjectId", "TelescopeId", "Status");

                    b.ToTable("Sessions");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.SessionBiasAssignment", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("BiasBucketId")
                        .HasColumnType("TEXT");

                    b.Property<int?>("Gain")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("SessionId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("BiasBucketId");

                    b.HasIndex("SessionId", "Gain");

                    b.ToTable("SessionBiasAssignments");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.SpaceObject", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("CommonName")
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.DateTimeOffset?>("DeletedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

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
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("CollaborationProjectId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.DateTimeOffset?>("DeletedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("EdgeCropping")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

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

                    b.HasIndex("CollaborationProjectId");

                    b.ToTable("Stacks");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.StackBiasAssignment", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("BiasBucketId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("SessionId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("StackId")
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
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<bool>("AutoAcceptNewPhotos")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid?>("DarkBucketId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("FlatBucketId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsIncluded")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("LightBucketId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("StackId")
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
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsApproved")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("PhotoId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("StackLightEntryId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("PhotoId");

                    b.HasIndex("StackLightEntryId", "PhotoId")
                        .IsUnique();

                    b.ToTable("StackLightEntryPhotos");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.StackShare", b =>
                {
                    b.Property<System.Guid>("Id")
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

                    b.Property<System.Guid>("StackId")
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
                    b.Property<System.Guid>("Id")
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

                    b.Property<double?>("PixelSize")
                        .HasColumnType("REAL");

                    b.Property<double?>("SiteLatitude")
                        .HasColumnType("REAL");

                    b.Property<double?>("SiteLongitude")
                        .HasColumnType("REAL");

                    b.Property<System.Guid?>("TelescopeControllerId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TelescopeControllerId");

                    b.ToTable("Telescopes");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.TelescopeCalibrationShare", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("ShareBias")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("ShareDark")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("ShareFlat")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("TelescopeAId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TelescopeBId")
                        .HasColumnType("TEXT");

                    b.Property<string>("UpdatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TelescopeBId");

                    b.HasIndex("TelescopeAId", "TelescopeBId")
                        .IsUnique();

                    b.ToTable("TelescopeCalibrationShares");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.TelescopeController", b =>
                {
                    b.Property<System.Guid>("Id")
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

                    b.Property<string>("IndigoDevicesJson")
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

                    b.Property<string>("LastTelescopeFrameCapturedAt")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("LastTelescopeId")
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

                    b.Property<string>("SmbPassword")
                        .HasColumnType("TEXT");

                    b.Property<bool>("SmbShareConfigured")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SmbUsername")
                        .HasColumnType("TEXT");

                    b.Property<bool>("SmbWriteAccess")
                        .HasColumnType("INTEGER");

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
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("ChannelId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("FilterName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TelescopeId")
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

            modelBuilder.Entity("IxvoRia.Api.Models.UploadBatch", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("CollaborationProjectId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CollaboratorDisplayName")
                        .HasMaxLength(120)
                        .HasColumnType("TEXT");

                    b.Property<string>("CollaboratorKind")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("CollaboratorTelescopeName")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("ContributorReturnToken")
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ExpiresAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("FrameExternalId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsApplication")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LastActivityAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("RemoteInstallationId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("SpaceObjectId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("TargetBucketId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("TelescopeId")
                        .HasColumnType("TEXT");

                    b.Property<long>("TotalBytes")
                        .HasColumnType("INTEGER");

                    b.Property<int>("TotalFiles")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("CollaborationProjectId");

                    b.HasIndex("Status");

                    b.ToTable("UploadBatches");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.UploadFile", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<long>("DeclaredSizeBytes")
                        .HasColumnType("INTEGER");

                    b.Property<string>("FileName")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("TusFileId")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("UploadBatchId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TusFileId");

                    b.HasIndex("UploadBatchId");

                    b.ToTable("UploadFiles");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.UserSettings", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Author")
                        .HasColumnType("TEXT");

                    b.Property<bool?>("AutoDiscoveryEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("AutoDownloadWithinHours")
                        .HasColumnType("INTEGER");

                    b.Property<bool?>("AutoSyncEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("CalibrationAutoGroupingHours")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("DiscoveryIntervalSeconds")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DownloadBasePath")
                        .HasColumnType("TEXT");

                    b.Property<int?>("FocalLengthTolerancePercent")
                        .HasColumnType("INTEGER");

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

                    b.Property<bool>("OnboardingCompleted")
                        .HasColumnType("INTEGER");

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

                    b.Property<DateTime?>("SyncCutoffUtc")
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

                    b.Property<string>("ThemeMode")
                        .HasColumnType("TEXT");

                    b.Property<string>("ThemePalette")
                        .HasColumnType("TEXT");

                    b.Property<int>("ThumbnailVersion")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("UserSettings");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.WorkTask", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("CompletedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("CorrelationId")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ErrorMessage")
                        .HasColumnType("TEXT");

                    b.Property<string>("Lane")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("PayloadJson")
                        .HasColumnType("TEXT");

                    b.Property<int?>("ProgressCurrent")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ProgressMessage")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<int?>("ProgressTotal")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ResultJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("StartedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasMaxLength(60)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("CreatedAt");

                    b.HasIndex("Status");

                    b.HasIndex("Type", "CorrelationId");

                    b.ToTable("WorkTasks");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.CollaborationApplicationFrame", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.Collaborator", "Collaborator")
                        .WithMany("ApplicationFrames")
                        .HasForeignKey("CollaboratorId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("IxvoRia.Api.Models.Photo", "Photo")
                        .WithMany()
                        .HasForeignKey("PhotoId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.HasOne("IxvoRia.Api.Models.CollaborationApplicationRequirement", "Requirement")
                        .WithMany()
                        .HasForeignKey("RequirementId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Collaborator");

                    b.Navigation("Photo");

                    b.Navigation("Requirement");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.CollaborationApplicationRequirement", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.Channel", "Channel")
                        .WithMany()
                        .HasForeignKey("ChannelId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("IxvoRia.Api.Models.CollaborationProject", "CollaborationProject")
                        .WithMany("ApplicationRequirements")
                        .HasForeignKey("CollaborationProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Channel");

                    b.Navigation("CollaborationProject");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.CollaborationAutoUploadLog", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.JoinedCollaboration", "JoinedCollaboration")
                        .WithMany()
                        .HasForeignKey("JoinedCollaborationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("JoinedCollaboration");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.CollaborationExternalStateMap", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.JoinedCollaboration", "JoinedCollaboration")
                        .WithMany()
                        .HasForeignKey("JoinedCollaborationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("JoinedCollaboration");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.CollaborationProject", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.Telescope", "HostTelescope")
                        .WithMany()
                        .HasForeignKey("HostTelescopeId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.HasOne("IxvoRia.Api.Models.SpaceObject", "TargetSpaceObject")
                        .WithMany()
                        .HasForeignKey("TargetSpaceObjectId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("HostTelescope");

                    b.Navigation("TargetSpaceObject");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.CollaborationSession", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.CollaborationProject", "CollaborationProject")
                        .WithMany()
                        .HasForeignKey("CollaborationProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("IxvoRia.Api.Models.Collaborator", "Collaborator")
                        .WithMany()
                        .HasForeignKey("CollaboratorId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("IxvoRia.Api.Models.Session", "Session")
                        .WithMany()
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("CollaborationProject");

                    b.Navigation("Collaborator");

                    b.Navigation("Session");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Collaborator", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.CollaborationProject", "CollaborationProject")
                        .WithMany("Collaborators")
                        .HasForeignKey("CollaborationProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("IxvoRia.Api.Models.Telescope", "ContributorTelescope")
                        .WithMany()
                        .HasForeignKey("ContributorTelescopeId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("CollaborationProject");

                    b.Navigation("ContributorTelescope");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.JoinedCollaborationScopeItem", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.JoinedCollaboration", "JoinedCollaboration")
                        .WithMany("ScopeItems")
                        .HasForeignKey("JoinedCollaborationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("JoinedCollaboration");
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

            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.SequenceInstance", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.Sequencing.Sequence", "Sequence")
                        .WithMany()
                        .HasForeignKey("SequenceId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("Sequence");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.SequenceItem", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.Sequencing.Sequence", "Sequence")
                        .WithMany("Items")
                        .HasForeignKey("SequenceId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Sequence");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.SequenceItemBinding", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.Sequencing.SequenceItem", "SequenceItem")
                        .WithMany("Bindings")
                        .HasForeignKey("SequenceItemId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("IxvoRia.Api.Models.Sequencing.SequenceVariable", "Variable")
                        .WithMany()
                        .HasForeignKey("VariableId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("SequenceItem");

                    b.Navigation("Variable");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.SequenceLink", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.Sequencing.Sequence", "Sequence")
                        .WithMany("Links")
                        .HasForeignKey("SequenceId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Sequence");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.SequenceStepRun", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.Sequencing.SequenceInstance", "Instance")
                        .WithMany("Steps")
                        .HasForeignKey("InstanceId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Instance");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.SequenceVariable", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.Sequencing.Sequence", "Sequence")
                        .WithMany("Variables")
                        .HasForeignKey("SequenceId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Sequence");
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
                        .OnDelete(DeleteBehavior.Restrict);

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

            modelBuilder.Entity("IxvoRia.Api.Models.TelescopeCalibrationShare", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.Telescope", "TelescopeA")
                        .WithMany()
                        .HasForeignKey("TelescopeAId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("IxvoRia.Api.Models.Telescope", "TelescopeB")
                        .WithMany()
                        .HasForeignKey("TelescopeBId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("TelescopeA");

                    b.Navigation("TelescopeB");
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

            modelBuilder.Entity("IxvoRia.Api.Models.UploadFile", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.UploadBatch", "UploadBatch")
                        .WithMany("Files")
                        .HasForeignKey("UploadBatchId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("UploadBatch");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.CollaborationProject", b =>
                {
                    b.Navigation("ApplicationRequirements");

                    b.Navigation("Collaborators");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Collaborator", b =>
                {
                    b.Navigation("ApplicationFrames");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.JoinedCollaboration", b =>
                {
                    b.Navigation("ScopeItems");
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

            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.Sequence", b =>
                {
                    b.Navigation("Items");

                    b.Navigation("Links");

                    b.Navigation("Variables");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.SequenceInstance", b =>
                {
                    b.Navigation("Steps");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.SequenceItem", b =>
                {
                    b.Navigation("Bindings");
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

            modelBuilder.Entity("IxvoRia.Api.Models.UploadBatch", b =>
                {
                    b.Navigation("Files");
                });
#pragma warning restore 612, 618
        }
    }
}
