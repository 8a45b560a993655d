/*
 * Declares the whole relational model behind IxvoRiaDbContext as EF Core migrations see it: every
 * entity's columns, storage types, keys, indexes, check constraints, seed rows, foreign keys and
 * delete rules. BuildModel works in three passes: it first declares each entity's scalar
 * properties, indexes and table, then wires each dependent's foreign keys with Cascade, SetNull or
 * Restrict, and last registers the collection navigations on principal entities. When a migration
 * is added, the tooling compares this model with the one built from the live DbContext, and the
 * differences decide what that migration creates, alters or drops. The tooling rewrites this class
 * whenever a migration is added or removed, so schema changes belong in the entity configuration,
 * not here.
 */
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
    partial class IxvoRiaDbContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// Describes the model and nothing more: no connection is opened and no data is touched.
        /// Entities are named by string rather than by CLR type, so the method does not need the
        /// model classes to load. Within each entity block, the order of property calls has no
        /// effect on column order or meaning.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Records the EF Core release whose tooling last wrote this class. It is metadata for
            // that tooling and adds no table, column or constraint.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.5");

            // Channels are the catalogue of imaging bands that photos, buckets, channel goals,
            // application requirements and filter mappings refer to. Each of those references uses
            // Restrict, so deleting a channel fails while any such row still names it.
            modelBuilder.Entity("IxvoRia.Api.Models.Channel", b =>
                {
                    // ValueGeneratedOnAdd marks the key as one that is filled in when the row is
                    // added. Guid values are stored as TEXT here, as are all other Guid columns in
                    // this model.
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

                    // FilterName is an optional device filter name tied directly to this channel.
                    // The filtered unique index further down lets any number of channels leave it
                    // empty. A non-null name, however, can belong to only one channel.
                    b.Property<string>("FilterName")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    // Booleans throughout this model are stored as INTEGER 0 or 1. All twenty-two
                    // seeded channels set IsValid to true.
                    b.Property<bool>("IsValid")
                        .HasColumnType("INTEGER");

                    // Name is required and capped at 80 characters, while Code may be NULL. The
                    // middle dot in the seeded OSC names is part of the stored text.
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    // Seeded rows take SortOrder 0 to 21 in the order they are listed. No index
                    // forces SortOrder to be distinct, so a user-added channel may share a
                    // position with a seeded one, and ties fall to whatever secondary ordering a
                    // query uses.
                    b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER");

                    // Id is the only primary key. Code and FilterName work as alternate lookups
                    // only through the filtered unique indexes below.
                    b.HasKey("Id");

                    // Uniqueness covers only non-null codes, because the filter keeps rows with a
                    // NULL Code out of the index. Two channels coded "Ha" clash, while two
                    // channels with no code do not. The escaped double quotes are SQL identifier
                    // quoting inside the filter text.
                    b.HasIndex("Code")
                        .IsUnique()
                        .HasFilter("\"Code\" IS NOT NULL");

                    // This follows the same filtered pattern as Code. Every seeded row leaves
                    // FilterName NULL, so no seeded channel occupies this index, and a later
                    // channel can claim any name not already held by another channel.
                    b.HasIndex("FilterName")
                        .IsUnique()
                        .HasFilter("\"FilterName\" IS NOT NULL");

                    // The null schema argument places the table in the database's default schema.
                    // Every ToTable call in this model passes the same null.
                    b.ToTable("Channels", (string)null);

                    // Seed rows carry fixed Ids so migrations can match them across model changes.
                    // Editing a Description here makes the next migration update that row.
                    // Changing an Id makes it delete the old row and insert a new one, and the
                    // Restrict foreign keys elsewhere make that delete fail while other rows still
                    // point at the old Id. Rows 1 to 7 have codes L, R, G, B, Ha, OIII and SII.
                    // Rows 8 to 22 carry OSC_-prefixed codes with SortOrder 7 to 21.
                    b.HasData(
                        new { Id = new Guid("a1b2c3d4-0000-4000-8000-000000000001"), Code = "L", Description = "Broadband unfiltered light. Captures the full visible spectrum and provides the highest signal-to-noise; combined with R/G/B in LRGB workflows to drive detail and contrast.", IsValid = true, Name = "Luminance", SortOrder = 0 },
                        new { Id = new Guid("a1b2c3d4-0000-4000-8000-000000000002"), Code = "R", Description = "Broadband red-channel filter (~600–700 nm). One of the three primary RGB channels for true-color imaging.", IsValid = true, Name = "Red", SortOrder = 1 },
                        new { Id = new Guid("a1b2c3d4-0000-4000-8000-000000000003"), Code = "G", Description = "Broadband green-channel filter (~500–580 nm). One of the three primary RGB channels for true-color imaging.", IsValid = true, Name = "Green", SortOrder = 2 },
                        new { Id = new Guid("a1b2c3d4-0000-4000-8000-000000000004"), Code = "B", Description = "Broadband blue-channel filter (~400–500 nm). One of the three primary RGB channels for true-color imaging.", IsValid = true, Name = "Blue", SortOrder = 3 },
                        new { Id = new Guid("a1b2c3d4-0000-4000-8000-000000000005"), Code = "Ha", Description = "Narrowband filter centered on the 656.28 nm hydrogen-alpha emission line. Reveals ionised-hydrogen structure in nebulae; assigned to the green channel in the SHO (Hubble) palette and red in HOO.", IsValid = true, Name = "Hydrogen Alpha", SortOrder = 4 },
                        new { Id = new Guid("a1b2c3d4-0000-4000-8000-000000000006"), Code = "OIII", Description = "Narrowband filter centered on the 500.7/495.9 nm doubly-ionised oxygen emission lines. Reveals planetary nebulae and the bluish cores of emission nebulae; blue in SHO/HOO palettes.", IsValid = true, Name = "Oxygen III", SortOrder = 5 },
                        new { Id = new Guid("a1b2c3d4-0000-4000-8000-000000000007"), Code = "SII", Description = "Narrowband filter centered on the 671.6/673.1 nm singly-ionised sulfur emission lines. Reveals shock fronts and dense regions; red channel in the SHO (Hubble) palette.", IsValid = true, Name = "Sulfur II", SortOrder = 6 },
                        new { Id = new Guid("a1b2c3d4-0000-4000-8000-000000000008"), Code = "OSC_RGB", Description = "Ordinary one-shot-color imaging: no filter, or a broadband / light-pollution filter (UV-IR cut, L-Pro, CLS). The colour filter array on the sensor captures the full RGB image in every exposure. This is where an OSC frame lands when its filter isn't mapped to anything more specific. Frames stay Bayer-matrix CFA and stack to a single debayered colour master.", IsValid = true, Name = "OSC · RGB", SortOrder = 7 },
                        new { Id = new Guid("a1b2c3d4-0000-4000-8000-000000000009"), Code = "OSC_HA_OIII", Description = "Dual-narrowband filter on a colour camera, passing hydrogen-alpha (656.3 nm) and oxygen-III (500.7/495.9 nm) — by far the most common dual-band: Optolong L-eXtreme and L-Ultimate, IDAS NBZ, Antlia ALP-T, Askar Colour Magic D1, SVBony SV220. Stacking does NOT debayer these frames: the Bayer sub-pixels are split into half-resolution mono band image(s), which stack as ordinary mono channels and feed the normal palettes. No demosaic interpolation smears one line into another. Ha lands in the red sub-pixels and OIII in green/blue, which is what makes the HOO remap possible.", IsValid = true, Name = "OSC · Ha + OIII", SortOrder = 8 },
                        new { Id = new Guid("a1b2c3d4-0000-4000-8000-00000000000a"), Code = "OSC_HA", Description = "Single hydrogen-alpha narrowband filter (656.3 nm) on a colour camera. Only the red sub-pixels see meaningful signal. Stacking does NOT debayer these frames: the Bayer sub-pixels are split into half-resolution mono band image(s), which stack as ordinary mono channels and feed the normal palettes. No demosaic interpolation smears one line into another.", IsValid = true, Name = "OSC · Ha", SortOrder = 9 },
                        new { Id = new Guid("a1b2c3d4-0000-4000-8000-00000000000b"), Code = "OSC_OIII", Description = "Single oxygen-III narrowband filter (500.7/495.9 nm) on a colour camera. Signal falls in the green and blue sub-pixels. Stacking does NOT debayer these frames: the Bayer sub-pixels are split into half-resolution mono band image(s), which stack as ordinary mono channels and feed the normal palettes. No demosaic interpolation smears one line into another.", IsValid = true, Name = "OSC · OIII", SortOrder = 10 },
                        new { Id = new Guid("a1b2c3d4-0000-4000-8000-00000000000c"), Code = "OSC_SII", Description = "Single sulfur-II narrowband filter (671.6/673.1 nm) on a colour camera. Signal falls in the red sub-pixels, close to Ha. Stacking does NOT debayer these frames: the Bayer sub-pixels are split into half-resolution mono band image(s), which stack as ordinary mono channels and feed the normal palettes. No demosaic interpolation smears one line into another.", IsValid = true, Name = "OSC · SII", SortOrder = 11 },
                        new { Id = new Guid("a1b2c3d4-0000-4000-8000-00000000000d"), Code = "OSC_HB", Description = "Single hydrogen-beta narrowband filter (486.1 nm) on a colour camera. Signal falls in the blue sub-pixels. Frames stay Bayer-matrix CFA and stack to a single debayered colour master.", IsValid = true, Name = "OSC · Hb", SortOrder = 12 },
                        new { Id = new Guid("a1b2c3d4-0000-4000-8000-00000000000e"), Code = "OSC_SII_OIII", Description = "Dual-narrowband filter passing sulfur-II (671.6 nm) and oxygen-III (500.7 nm) on a colour camera — the red/blue pairing used as the second half of a two-filter SHO set (e.g. Askar Colour Magic D2 pairs with a Ha+OIII filter). Stacking does NOT debayer these frames: the Bayer sub-pixels are split into half-resolution mono band image(s), which stack as ordinary mono channels and feed the normal palettes. No demosaic interpolation smears one line into another.", IsValid = true, Name = "OSC · SII + OIII", SortOrder = 13 },
                        new { Id = new Guid("a1b2c3d4-0000-4000-8000-00000000000f"), Code = "OSC_HA_HB", Description = "Dual-narrowband filter passing both hydrogen lines, Ha (656.3 nm) and Hb (486.1 nm), on a colour camera. Stacking does NOT debayer these frames: the Bayer sub-pixels are split into half-resolution mono band image(s), which stack as ordinary mono channels and feed the normal palettes. No demosaic interpolation smears one line into another.", IsValid = true, Name = "OSC · Ha + Hb", SortOrder = 14 },
                        new { Id = new Guid("a1b2c3d4-0000-4000-8000-000000000010"), Code = "OSC_SII_HB", Description = "Dual-narrowband filter passing sulfur-II (671.6 nm) and hydrogen-beta (486.1 nm) on a colour camera. Stacking does NOT debayer these frames: the Bayer sub-pixels are split into half-resolution mono band image(s), which stack as ordinary mono channels and feed the normal palettes. No demosaic interpolation smears one line into another.", IsValid = true, Name = "OSC · SII + Hb", SortOrder = 15 },
                        new { Id = new Guid("a1b2c3d4-0000-4000-8000-000000000011"), Code = "OSC_HA_SII", Description = "Dual-narrowband filter passing hydrogen-alpha (656.3 nm) and sulfur-II (671.6 nm) on a colour camera. Both lines fall in the red sub-pixels and cannot be separated by debayering alone. Frames stay Bayer-matrix CFA and stack to a single debayered colour master.", IsValid = true, Name = "OSC · Ha + SII", SortOrder = 16 },
                        new { Id = new Guid("a1b2c3d4-0000-4000-8000-000000000012"), Code = "OSC_OIII_HB", Description = "Dual-narrowband filter passing oxygen-III (500.7 nm) and hydrogen-beta (486.1 nm) on a colour camera — two closely spaced blue-green lines. Stacking does NOT debayer these frames: the Bayer sub-pixels are split into half-resolution mono band image(s), which stack as ordinary mono channels and feed the normal palettes. No demosaic interpolation smears one line into another.", IsValid = true, Name = "OSC · OIII + Hb", SortOrder = 17 },
                        new { Id = new Guid("a1b2c3d4-0000-4000-8000-000000000013"), Code = "OSC_HA_OIII_SII", Description = "Tri-band filter passing the three classic SHO lines — Ha (656.3 nm), OIII (500.7 nm) and SII (671.6 nm) — on a colour camera. Frames stay Bayer-matrix CFA and stack to a single debayered colour master. Ha and SII share the red sub-pixels, so a true SHO separation is not possible from one frame; an HOO remap is.", IsValid = true, Name = "OSC · Ha + OIII + SII", SortOrder = 18 },
                        new { Id = new Guid("a1b2c3d4-0000-4000-8000-000000000014"), Code = "OSC_HA_OIII_HB", Description = "Tri-band filter passing Ha (656.3 nm), OIII (500.7 nm) and Hb (486.1 nm) on a colour camera — the Optolong L-eNhance and Radian Triad class. Stacking does NOT debayer these frames: the Bayer sub-pixels are split into half-resolution mono band image(s), which stack as ordinary mono channels and feed the normal palettes. No demosaic interpolation smears one line into another.", IsValid = true, Name = "OSC · Ha + OIII + Hb", SortOrder = 19 },
                        new { Id = new Guid("a1b2c3d4-0000-4000-8000-000000000015"), Code = "OSC_HA_OIII_SII_HB", Description = "Quad-band filter passing Ha (656.3 nm), OIII (500.7 nm), SII (671.6 nm) and Hb (486.1 nm) on a colour camera — the Optolong L-Quad Enhance and Radian Triad Ultra class. Frames stay Bayer-matrix CFA and stack to a single debayered colour master.", IsValid = true, Name = "OSC · Ha + OIII + SII + Hb", SortOrder = 20 },
                        new { Id = new Guid("a1b2c3d4-0000-4000-8000-000000000016"), Code = "OSC_MULTIBAND_OTHER", Description = "Catch-all for a multiband filter on a colour camera whose passbands aren't one of the listed combinations. Frames stay Bayer-matrix CFA and stack to a single debayered colour master. Use it so the frames still bucket apart from ordinary RGB captures; the OSC palettes treat it as dual-band-capable.", IsValid = true, Name = "OSC · other multiband", SortOrder = 21 }
                    );
                });

            // Holds at most one row per telescope and device filter name, which the unique pair
            // index enforces. The row holds only ids, a name and a required RequestedAt. No
            // relationship is configured for it, so deleting the telescope does not remove these
            // rows.
            modelBuilder.Entity("IxvoRia.Api.Models.ChannelRehomeRequest", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // FilterName is required here, unlike on Channel. It shares the 100-character
                    // width used for filter names on Channel, Photo, PhotoMetadata and
                    // TelescopeFilterMapping.
                    b.Property<string>("FilterName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    // Most timestamps in this model are string properties stored as TEXT. The
                    // database therefore compares and sorts them as text, not as instants, and
                    // they order chronologically only when every value is written in one sortable
                    // format.
                    b.Property<string>("RequestedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("TelescopeId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Example: (T1, "Ha") and (T1, "OIII") can coexist, but a second (T1, "Ha")
                    // insert fails with a constraint error. The index also serves lookups on
                    // TelescopeId alone, its leading column, but not on FilterName alone.
                    b.HasIndex("TelescopeId", "FilterName")
                        .IsUnique();

                    b.ToTable("ChannelRehomeRequests", (string)null);
                });

            // One declared frame file that a collaborator lists against one application
            // requirement of a hosted project. The collaborator and requirement links are required
            // and cascade, so removing either one removes the frame. The Photo link is optional
            // and is cleared to NULL when that photo is deleted.
            modelBuilder.Entity("IxvoRia.Api.Models.CollaborationApplicationFrame", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CollaboratorId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // DeclaredFileName is required and capped at 400 characters. It is kept even
                    // while PhotoId is NULL, so a frame row can exist without a matching Photo.
                    b.Property<string>("DeclaredFileName")
                        .IsRequired()
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("PhotoId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("RequirementId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // These three single-column indexes cover each foreign key. The cascade and
                    // set-null actions from Collaborator, Photo and Requirement can then find
                    // dependent frames without scanning the table.
                    b.HasIndex("CollaboratorId");

                    b.HasIndex("PhotoId");

                    b.HasIndex("RequirementId");

                    b.ToTable("CollaborationApplicationFrames", (string)null);
                });

            // One frame type, optionally tied to a channel, that a hosted collaboration project
            // asks applicants to supply. Requirements are listed by DisplayOrder and deleted with
            // their project.
            modelBuilder.Entity("IxvoRia.Api.Models.CollaborationApplicationRequirement", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // ChannelId may be NULL for a requirement not tied to any band. When it is
                    // set, the Restrict relationship blocks deleting that channel until the
                    // requirement is changed or removed.
                    b.Property<Guid?>("ChannelId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CollaborationProjectId")
                        .HasColumnType("TEXT");

                    // DisplayOrder is not part of any index, so nothing stops two requirements of
                    // one project from sharing a position.
                    b.Property<int>("DisplayOrder")
                        .HasColumnType("INTEGER");

                    // FrameType is required text of at most 20 characters. The same 20-character
                    // width is used for most status, kind and mode columns in this model.
                    b.Property<string>("FrameType")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ChannelId");

                    b.HasIndex("CollaborationProjectId");

                    b.ToTable("CollaborationApplicationRequirements", (string)null);
                });

            // A per-photo record of sending data to a joined collaboration, holding a status, an
            // attempt counter, the last error text and an upload time. The unique
            // (JoinedCollaborationId, PhotoId) index keeps one row per photo per collaboration. A
            // repeat attempt therefore has to update the existing row, because a second insert
            // fails.
            modelBuilder.Entity("IxvoRia.Api.Models.CollaborationAutoUploadLog", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // Attempts is a plain integer with no check constraint, so the schema places
                    // no bound on it.
                    b.Property<int>("Attempts")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // HostBucketId, PhotoId and SessionId are plain Guid columns; only
                    // JoinedCollaborationId has a relationship. Deleting a Photo or Session
                    // therefore leaves these log rows in place.
                    b.Property<Guid?>("HostBucketId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("JoinedCollaborationId")
                        .HasColumnType("TEXT");

                    // LastError has no length cap, so long error texts are stored whole.
                    b.Property<string>("LastError")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("PhotoId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("SessionId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("UploadedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Lets rows be selected by Status without a full scan. The unique pair index
                    // cannot serve that query, because it does not lead with Status.
                    b.HasIndex("Status");

                    // Example: photo P sent to collaborations J1 and J2 gives two rows, (J1, P)
                    // and (J2, P). A second (J1, P) row is rejected.
                    b.HasIndex("JoinedCollaborationId", "PhotoId")
                        .IsUnique();

                    b.ToTable("CollaborationAutoUploadLogs", (string)null);
                });

            // Links a local row, named by LocalKind and LocalId, to its HostId counterpart within
            // one joined collaboration. The map is deleted with that collaboration through its
            // required Cascade relationship.
            modelBuilder.Entity("IxvoRia.Api.Models.CollaborationExternalStateMap", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("HostId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("JoinedCollaborationId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("LocalId")
                        .HasColumnType("TEXT");

                    // LocalKind qualifies LocalId, so one Guid can appear once under each kind in
                    // the same collaboration without breaking the unique index.
                    b.Property<string>("LocalKind")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Example: (J, K1, X) and (J, K2, X) may both exist, but a second (J, K1, X)
                    // is rejected. HostId is not indexed, so a lookup by host id scans the table.
                    b.HasIndex("JoinedCollaborationId", "LocalKind", "LocalId")
                        .IsUnique();

                    b.ToTable("CollaborationExternalStateMaps", (string)null);
                });

            // A collaboration hosted by this installation, identified publicly by a unique
            // AstroKey and aimed at a sky position in degrees with an interest radius. Deleting it
            // cascades to its application requirements, its collaborators and its collaboration
            // sessions. The host telescope and target object links are optional and are cleared,
            // not cascaded, when those rows are deleted.
            modelBuilder.Entity("IxvoRia.Api.Models.CollaborationProject", b =>
                {
                    b.Property<Guid>("Id")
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

                    // AstroKey is required, capped at 64 characters and unique through the index
                    // further down.
                    b.Property<string>("AstroKey")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // ExpiresAt is nullable text, and no index covers it.
                    b.Property<string>("ExpiresAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("HostDisplayName")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("HostTelescopeId")
                        .HasColumnType("TEXT");

                    // InterestRadiusDegrees, like the target coordinates, is REAL in degrees, and
                    // no check constraint applies to it in this table.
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

                    // Coordinates are held in degrees here, whereas ProjectTarget and
                    // ProjectMosaicPanel hold right ascension in hours. One hour of right
                    // ascension equals 15 degrees, so 5.5 h becomes 82.5°. No check constraint
                    // bounds these two columns.
                    b.Property<double>("TargetDecDegrees")
                        .HasColumnType("REAL");

                    b.Property<double>("TargetRaDegrees")
                        .HasColumnType("REAL");

                    b.Property<Guid?>("TargetSpaceObjectId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // HostTelescopeId and TargetSpaceObjectId are indexed so their SetNull actions
                    // can find the affected projects. Status is indexed for filtering projects by
                    // state.
                    b.HasIndex("HostTelescopeId");

                    b.HasIndex("Status");

                    b.HasIndex("TargetSpaceObjectId");

                    // A second project with the same AstroKey fails on insert.
                    // JoinedCollaboration.AstroKey, by contrast, is indexed without uniqueness.
                    b.HasIndex("AstroKey")
                        .IsUnique();

                    b.ToTable("CollaborationProjects", (string)null);
                });

            // Attaches one imaging Session to a hosted collaboration project on behalf of a
            // collaborator, tagged with a Type. All three links are required and cascade, so
            // deleting the project, the collaborator or the session removes the attachment.
            modelBuilder.Entity("IxvoRia.Api.Models.CollaborationSession", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CollaborationProjectId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CollaboratorId")
                        .HasColumnType("TEXT");

                    b.Property<string>("LinkedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("SessionId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("CollaboratorId");

                    b.HasIndex("SessionId");

                    // A session can be attached to a given project only once, whatever its Type or
                    // collaborator: a second (P, S) row is rejected. The same session may still be
                    // attached to two different projects.
                    b.HasIndex("CollaborationProjectId", "SessionId")
                        .IsUnique();

                    // This non-unique index serves listing one project's sessions of a given Type.
                    // The separate SessionId and CollaboratorId indexes back the cascades from
                    // those two tables.
                    b.HasIndex("CollaborationProjectId", "Type");

                    b.ToTable("CollaborationSessions", (string)null);
                });

            // One participant in a hosted collaboration project, with separate application and
            // submission states, optional review and submission times, a decline reason and an
            // optional contributor telescope. It belongs to exactly one project and is deleted
            // with it, and its application frames and collaboration sessions are deleted along
            // with it.
            modelBuilder.Entity("IxvoRia.Api.Models.Collaborator", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // ApplicationDeclineReason allows up to 2000 characters and may be NULL, as
                    // may the submitted and reviewed times beside it.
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

                    b.Property<Guid>("CollaborationProjectId")
                        .HasColumnType("TEXT");

                    // ContributorTelescopeId is optional and is cleared, not cascaded, when that
                    // Telescope is deleted.
                    b.Property<Guid?>("ContributorTelescopeId")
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

                    // RemoteInstallationId and ReturnToken are each capped at 64 characters and
                    // may be NULL.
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

                    // No two collaborators can hold the same ReturnToken. The index has no IS NOT
                    // NULL filter, so how several NULL tokens are treated follows the database's
                    // own unique-index rules.
                    b.HasIndex("ReturnToken")
                        .IsUnique();

                    b.ToTable("Collaborators", (string)null);
                });

            // The local record of a collaboration hosted elsewhere. It keeps the host's project
            // name, target, radius and access mode, together with this side's display name, data
            // scope, upload switch, submission flag and sync times. Deleting it cascades to its
            // scope items, auto-upload logs and external-state maps, each of which references it
            // through a required JoinedCollaborationId.
            modelBuilder.Entity("IxvoRia.Api.Models.JoinedCollaboration", b =>
                {
                    b.Property<Guid>("Id")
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

                    // HostPublicBaseUrl is required and allows up to 500 characters, while
                    // HostReturnToken is optional and allows up to 128.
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

                    // LastExternalSyncAt and LastSyncedAt are separate nullable text times, and
                    // neither one is indexed.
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

                    // AstroKey is indexed but not unique, so several joined rows may share one
                    // key. IsActive is indexed for listing active or inactive rows.
                    b.HasIndex("AstroKey");

                    b.HasIndex("IsActive");

                    b.ToTable("JoinedCollaborations", (string)null);
                });

            // One local item, named by Kind and LocalId, included in a joined collaboration's
            // scope. Rows cascade away with their JoinedCollaboration. No unique index exists
            // here, so the same item can be listed twice.
            modelBuilder.Entity("IxvoRia.Api.Models.JoinedCollaborationScopeItem", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("JoinedCollaborationId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("LocalId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("JoinedCollaborationId");

                    b.ToTable("JoinedCollaborationScopeItems", (string)null);
                });

            // This table has an integer key, unlike most tables here, so the database assigns the
            // value on insert instead of it being a Guid. InstallationId, InstallationIdSignature,
            // Signature and ExpiresAt are required, while LicenseKey, Kind and LastValidatedAt may
            // be NULL.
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

                    // TelescopeLimit is a plain integer with no check constraint in the schema.
                    b.Property<int>("TelescopeLimit")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("LicenseInfos", (string)null);
                });

            // One image file known to the system, identified by a unique SourcePath. It carries
            // download, metadata and thumbnail states, capture values, quality measures and
            // deletion fields. It belongs optionally to a PhotoBucket, or to a Stack as one of its
            // results. Deleting either of those deletes the photo, its metadata row, its shares
            // and its stack-entry approval rows, while application frames that name it are only
            // cleared.
            modelBuilder.Entity("IxvoRia.Api.Models.Photo", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // CameraRotationValidationTaskId and SequenceStepRunId are indexed Guid
                    // columns with no relationship configured, so no delete rule reaches them.
                    b.Property<Guid?>("CameraRotationValidationTaskId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CapturedAt")
                        .HasColumnType("TEXT");

                    // DedupKey is indexed but not unique. Rows with matching keys are found
                    // quickly, yet the schema still allows duplicates.
                    b.Property<string>("DedupKey")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // DeletedAt is a DateTimeOffset here, while most other times in the model are
                    // strings. No constraint ties it to the IsDeleted flag, so the two columns can
                    // disagree.
                    b.Property<DateTimeOffset?>("DeletedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("DiscoveredAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // DownloadStatus, MetadataStatus and ThumbnailStatus are stored as integers.
                    // The composite indexes further down let queries find photos by download
                    // state, or by bucket and download state, without a scan.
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

                    // FileSizeBytes is a 64-bit long, so files larger than 2,147,483,647 bytes,
                    // about 2 GiB, still fit.
                    b.Property<long>("FileSizeBytes")
                        .HasColumnType("INTEGER");

                    // Filter and RawFilter are independent 100-character columns. ManualChannelId
                    // separately pins a Channel under a Restrict rule.
                    b.Property<string>("Filter")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<double?>("Fwhm")
                        .HasColumnType("REAL");

                    // Gain and Temperature are nullable integers, each paired with a FromFits flag
                    // and a Manual flag. No constraint ties the flags to each other or to whether
                    // the value itself is set.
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

                    // ManualChannelId is optional. While it is set, its Restrict relationship
                    // blocks deleting that Channel.
                    b.Property<Guid?>("ManualChannelId")
                        .HasColumnType("TEXT");

                    b.Property<int>("MetadataStatus")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("PhotoBucketId")
                        .HasColumnType("TEXT");

                    b.Property<string>("RawFilter")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("SequenceStepRunId")
                        .HasColumnType("TEXT");

                    // SourcePath is required, allows up to 1000 characters, and is unique through
                    // the index further down. Registering the same path twice therefore fails at
                    // the database.
                    b.Property<string>("SourcePath")
                        .IsRequired()
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    // StackId marks a photo as a stack's result. It is independent of
                    // PhotoBucketId, and deleting the row behind either link deletes the photo.
                    b.Property<Guid?>("StackId")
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

                    b.HasIndex("CameraRotationValidationTaskId");

                    b.HasIndex("DedupKey");

                    b.HasIndex("ManualChannelId");

                    b.HasIndex("SequenceStepRunId");

                    b.HasIndex("SourcePath")
                        .IsUnique();

                    b.HasIndex("StackId");

                    // Example: a query for DownloadStatus = 1 and ThumbnailStatus = 0 can use both
                    // columns. A query on ThumbnailStatus alone cannot use this index, because
                    // that column is not the leading one.
                    b.HasIndex("DownloadStatus", "ThumbnailStatus");

                    // Serves listing a bucket's photos by download state. Its PhotoBucketId lead
                    // column also backs the cascade from PhotoBucket.
                    b.HasIndex("PhotoBucketId", "DownloadStatus");

                    // (PhotoBucketId, ExternalId) is not unique, so one external id may appear
                    // twice in a bucket; the index only speeds up the lookup.
                    b.HasIndex("PhotoBucketId", "ExternalId");

                    b.ToTable("Photos", (string)null);
                });

            // A group of photos inside one session, indexed by session, photo type, channel and
            // exposure, with optional default dark, flat and master-bias bucket ids. It belongs to
            // exactly one Session and is deleted with it, and its photos are deleted too. However,
            // a bucket that serves as a stack's light bucket blocks that delete through the
            // Restrict rule on StackLightEntry.
            modelBuilder.Entity("IxvoRia.Api.Models.PhotoBucket", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ChannelId")
                        .HasColumnType("TEXT");

                    // DefaultDarkBucketId, DefaultFlatBucketId and MasterBiasBucketId point at
                    // other buckets by Guid only. With no relationship configured, deleting the
                    // referenced bucket does not clear them.
                    b.Property<Guid?>("DefaultDarkBucketId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("DefaultFlatBucketId")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("DeletedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("EndedAt")
                        .HasColumnType("TEXT");

                    // ExposureSeconds is REAL and takes part in the composite lookup index, where
                    // matching is exact: 120 and 120.0001 form different keys.
                    b.Property<double>("ExposureSeconds")
                        .HasColumnType("REAL");

                    b.Property<string>("ExternalId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // Filter is required here and has no length cap, unlike the 100-character
                    // filter columns on Photo.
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

                    // IsOsc is a stored flag, and nothing in the schema ties it to the Code of the
                    // bucket's channel.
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

                    // (SessionId, ExternalId) is not unique. It speeds up matching an externally
                    // managed bucket within its session.
                    b.HasIndex("SessionId", "ExternalId");

                    // The four-column index serves lookups that fix the session, then the photo
                    // type, then the channel, then the exposure. A query that skips PhotoType can
                    // use only the SessionId prefix. That SessionId lead column also backs the
                    // cascade from Session.
                    b.HasIndex("SessionId", "PhotoType", "ChannelId", "ExposureSeconds");

                    b.ToTable("PhotoBuckets", (string)null);
                });

            // Extracted capture details for exactly one photo. The unique PhotoId index and the
            // one-to-one relationship allow at most one metadata row per Photo, and that row is
            // deleted with it. Sky position is stored in degrees and every optical value is
            // nullable, but the three exposure figures are non-null doubles.
            modelBuilder.Entity("IxvoRia.Api.Models.PhotoMetadata", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // BayerPattern holds up to 16 characters, and NULL is allowed.
                    b.Property<string>("BayerPattern")
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<string>("CameraModel")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<double?>("CameraRotationDegrees")
                        .HasColumnType("REAL");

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

                    // IntegrationTimeSeconds, MaxExposureSeconds and MinExposureSeconds are
                    // non-nullable and have no check constraint, so zero can be stored.
                    b.Property<double>("IntegrationTimeSeconds")
                        .HasColumnType("REAL");

                    b.Property<double>("MaxExposureSeconds")
                        .HasColumnType("REAL");

                    b.Property<double>("MinExposureSeconds")
                        .HasColumnType("REAL");

                    b.Property<Guid>("PhotoId")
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

                    b.ToTable("PhotoMetadata", (string)null);
                });

            // A share of one photo, found by its unique Token and deleted with the photo.
            // PasswordHash and ExpiresAt are optional. UnlockToken is required but, unlike Token,
            // it is not unique.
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

                    // Two photo shares can never carry the same Token: a duplicate on insert
                    // raises a constraint error rather than replacing the existing row.
                    b.HasIndex("Token")
                        .IsUnique();

                    b.ToTable("PhotoShares", (string)null);
                });

            // A per-telescope list of steps, stored as required JSON text, bound to an Event with
            // a failure policy and a mode, and optionally to a Sequence. The unique (TelescopeId,
            // Event) index keeps one procedure per event on each telescope. The row is deleted
            // with its telescope, and the Restrict rule on SequenceId blocks deleting a referenced
            // sequence.
            modelBuilder.Entity("IxvoRia.Api.Models.Procedures.TelescopeProcedure", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Event")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("FailurePolicy")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Mode")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("SequenceId")
                        .HasColumnType("TEXT");

                    // StepsJson is opaque to the database, which puts no constraint on its content
                    // beyond NOT NULL.
                    b.Property<string>("StepsJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("TelescopeId")
                        .HasColumnType("TEXT");

                    b.Property<string>("UpdatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("SequenceId");

                    // Example: telescope T may hold procedures for two different events, but a
                    // second row for the same event is rejected. Changing a procedure therefore
                    // means updating its row.
                    b.HasIndex("TelescopeId", "Event")
                        .IsUnique();

                    b.ToTable("TelescopeProcedures", (string)null);
                });

            // A finished image of a SpaceObject, kept as a FITS file plus full-resolution and HD
            // PNG copies and an optional thumbnail, with pixel dimensions and byte size. The
            // SpaceObject link is required and cascades. The Stack link is optional and also
            // cascades, so deleting either one removes the image together with its shares.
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

                    // No index or constraint limits how many processed images can be featured at
                    // once.
                    b.Property<bool>("IsFeatured")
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

                    b.ToTable("ProcessedPhotos", (string)null);
                });

            // One processing attempt on a stack under a named palette, with start and completion
            // times, status, log and error. It is deleted with its stack. The optional
            // ProcessedPhotoId is cleared when that image is deleted, so the run record outlives
            // the image.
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

                    // Status is indexed for filtering runs by state. In this table it is free text
                    // with no length cap.
                    b.HasIndex("Status");

                    b.ToTable("ProcessedPhotoRuns", (string)null);
                });

            // A share of a processed image, with separate switches for the FITS, full PNG and HD
            // PNG downloads. Token is unique and UnlockToken is required, as on PhotoShare, but
            // here neither has a length cap. The share is deleted with its image.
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

                    b.ToTable("ProcessedPhotoShares", (string)null);
                });

            // An automated imaging plan with a name, status, priority and lifecycle times.
            // Deleting it cascades to its targets and telescope assignments. However, its
            // executions, frame assessments and project sessions all use Restrict, so any of them
            // blocks the delete.
            modelBuilder.Entity("IxvoRia.Api.Models.Projects.ImagingProject", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("ActivatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("CompletedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // This is a concurrency token: EF Core adds its original value to the WHERE
                    // clause of each UPDATE or DELETE. Example: two edits both read "A"; the first
                    // saves and writes "B". The second edit's UPDATE still expects "A", matches no
                    // row, and SaveChanges throws DbUpdateConcurrencyException. Writes that leave
                    // this column unchanged do not conflict with each other.
                    b.Property<string>("DefinitionUpdatedAt")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("DeletedAt")
                        .HasColumnType("TEXT");

                    // IsDeleted is indexed so that deleted and live projects can be separated
                    // cheaply. DeletedAt is text here, not a DateTimeOffset as on Photo.
                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("Priority")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("UpdatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("IsDeleted");

                    // (Status, Priority) serves picking the projects of one status in priority
                    // order. A query on Priority alone cannot use this index.
                    b.HasIndex("Status", "Priority");

                    b.ToTable("ImagingProjects", (string)null);
                });

            // One planned exposure inside a project execution, for one channel goal and target and
            // optionally one mosaic panel. It moves through a required State and can later be
            // matched to a photo, which records MatchedAt and MatchedPhotoId. It is deleted with
            // its execution, while its goal, panel and target cannot be deleted while it exists.
            modelBuilder.Entity("IxvoRia.Api.Models.Projects.ProjectCaptureIntent", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("ArmedAt")
                        .HasColumnType("TEXT");

                    // ChannelId, ControllerId, TelescopeId, MatchedPhotoId and the two sequence
                    // ids are plain columns; only the execution, goal, panel and target have
                    // relationships. Deleting a photo or a channel therefore does not touch these
                    // rows.
                    b.Property<Guid>("ChannelId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ControllerId")
                        .HasColumnType("TEXT");

                    b.Property<string>("DeviceFilterName")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ExecutionId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ExposureCompletedAt")
                        .HasColumnType("TEXT");

                    b.Property<double>("ExposureSeconds")
                        .HasColumnType("REAL");

                    b.Property<int?>("Gain")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("GoalId")
                        .HasColumnType("TEXT");

                    // MatchUntil is text and comes last in the (ControllerId, State, MatchUntil)
                    // index. A query that fixes controller and state can therefore range-scan on
                    // this time in text order.
                    b.Property<string>("MatchUntil")
                        .HasColumnType("TEXT");

                    b.Property<string>("MatchedAt")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("MatchedPhotoId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("MosaicPanelId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("SequenceInstanceId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("SequenceStepRunId")
                        .HasColumnType("TEXT");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasMaxLength(30)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("TargetId")
                        .HasColumnType("TEXT");

                    b.Property<string>("TargetName")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("TelescopeId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ExecutionId");

                    b.HasIndex("GoalId");

                    // A photo can satisfy at most one intent. The filter leaves unmatched rows
                    // (NULL) out of the index, so any number of intents can wait unmatched while
                    // each non-null MatchedPhotoId appears only once.
                    b.HasIndex("MatchedPhotoId")
                        .IsUnique()
                        .HasFilter("\"MatchedPhotoId\" IS NOT NULL");

                    b.HasIndex("MosaicPanelId");

                    b.HasIndex("TargetId");

                    // (TelescopeId, State) lists a telescope's intents in a given state. Rows with
                    // a NULL TelescopeId are still stored in this unfiltered index.
                    b.HasIndex("TelescopeId", "State");

                    b.HasIndex("ControllerId", "State", "MatchUntil");

                    b.ToTable("ProjectCaptureIntents", null, t =>
                        {
                            // The database rejects an ExposureSeconds of 0 or below: 0 and -5 fail
                            // the insert, while 0.5 passes.
                            t.HasCheckConstraint("CK_ProjectCaptureIntents_ExposureSeconds", "\"ExposureSeconds\" > 0");
                        });
                });

            // How many frames a target needs on one channel, with exposure, optional gain and
            // device filter name, an on/off switch and a selection mode. Goals are deleted with
            // their target. A goal still referenced by capture intents, execution goals or frame
            // assessments cannot be deleted, because all three use Restrict.
            modelBuilder.Entity("IxvoRia.Api.Models.Projects.ProjectChannelGoal", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ChannelId")
                        .HasColumnType("TEXT");

                    b.Property<string>("DeviceFilterName")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<double>("ExposureSeconds")
                        .HasColumnType("REAL");

                    b.Property<int?>("Gain")
                        .HasColumnType("INTEGER");

                    // The database supplies true when an insert leaves IsEnabled out.
                    // ValueGeneratedOnAdd tells EF Core that the stored value may come from the
                    // database and should be read back after the insert.
                    b.Property<bool>("IsEnabled")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    // SelectionMode works the same way with the database default "Auto". Because
                    // the column is required and NOT NULL, a stored row never holds NULL here.
                    b.Property<string>("SelectionMode")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(30)
                        .HasColumnType("TEXT")
                        .HasDefaultValue("Auto");

                    b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER");

                    b.Property<int>("TargetFrames")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("TargetId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ChannelId");

                    // One goal per channel per target: a second (T, C) row is rejected even if it
                    // has a different exposure or gain.
                    b.HasIndex("TargetId", "ChannelId")
                        .IsUnique();

                    // (TargetId, SortOrder) is not unique, so two goals of the same target can
                    // share a position.
                    b.HasIndex("TargetId", "SortOrder");

                    b.ToTable("ProjectChannelGoals", null, t =>
                        {
                            // ExposureSeconds must be positive: 300 passes, while 0 makes the
                            // insert or update fail.
                            t.HasCheckConstraint("CK_ProjectChannelGoals_ExposureSeconds", "\"ExposureSeconds\" > 0");

                            // TargetFrames must be at least 1: 20 passes, and 0 or -3 fail.
                            t.HasCheckConstraint("CK_ProjectChannelGoals_TargetFrames", "\"TargetFrames\" > 0");
                        });
                });

            // One configured rule on a target, identified by TypeId, with its settings as required
            // JSON text and an IsEnabled switch that defaults to true. The unique (TargetId,
            // TypeId) index allows each rule type only once per target. Constraints are deleted
            // with their target and have no dependents of their own.
            modelBuilder.Entity("IxvoRia.Api.Models.Projects.ProjectConstraint", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("ConfigJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsEnabled")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("TargetId")
                        .HasColumnType("TEXT");

                    b.Property<string>("TypeId")
                        .IsRequired()
                        .HasMaxLength(60)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TargetId", "TypeId")
                        .IsUnique();

                    b.ToTable("ProjectConstraints", (string)null);
                });

            // One run of a project target on a telescope assignment, optionally for one mosaic
            // panel. It carries its planned request as required JSON, a status, a stop request and
            // stop reason, and its times. Deleting it cascades to its capture intents and
            // execution goals and clears the link on its sequence instance. Any frame assessment
            // that references it, directly or through one of its intents, blocks the delete.
            modelBuilder.Entity("IxvoRia.Api.Models.Projects.ProjectExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("AssignmentId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EndedAt")
                        .HasColumnType("TEXT");

                    // ErrorMessage allows up to 4000 characters, and StopReason up to 2000.
                    b.Property<string>("ErrorMessage")
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("MosaicPanelId")
                        .HasColumnType("TEXT");

                    b.Property<string>("PlannedRequestJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ProjectId")
                        .HasColumnType("TEXT");

                    b.Property<string>("StartedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("StopReason")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<string>("StopRequestedAt")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("TargetId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("MosaicPanelId");

                    // Each of the three (…, Status) indexes finds the executions of one
                    // assignment, project or target in a given state. Their leading columns also
                    // back the Restrict checks from those parents.
                    b.HasIndex("AssignmentId", "Status");

                    b.HasIndex("ProjectId", "Status");

                    b.HasIndex("TargetId", "Status");

                    b.ToTable("ProjectExecutions", (string)null);
                });

            // Frame accounting per execution and goal, keyed by that pair, so each goal appears at
            // most once per execution. Four check constraints keep PlannedFrames positive and keep
            // CapturedFrames and ReleasedFrames each between 0 and PlannedFrames, with their sum
            // no greater than PlannedFrames.
            modelBuilder.Entity("IxvoRia.Api.Models.Projects.ProjectExecutionGoal", b =>
                {
                    b.Property<Guid>("ExecutionId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("GoalId")
                        .HasColumnType("TEXT");

                    b.Property<int>("CapturedFrames")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PlannedFrames")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ReleasedFrames")
                        .HasColumnType("INTEGER");

                    // The key is composite and there is no separate Id, so a second (E, G) row is
                    // a key violation. GoalId gets its own index because it is not the leading key
                    // column.
                    b.HasKey("ExecutionId", "GoalId");

                    b.HasIndex("GoalId");

                    b.ToTable("ProjectExecutionGoals", null, t =>
                        {
                            // Worked example with PlannedFrames 10: Captured 6 and Released 4 sum
                            // to 10 and pass, while Captured 6 and Released 5 sum to 11 and fail.
                            // An update that raises one count while the other stays put must keep
                            // the sum at or below PlannedFrames.
                            t.HasCheckConstraint("CK_ProjectExecutionGoals_AccountedFrames", "\"CapturedFrames\" + \"ReleasedFrames\" <= \"PlannedFrames\"");

                            // CapturedFrames must lie between 0 and PlannedFrames inclusive: with
                            // PlannedFrames 10, a value of -1 or 11 fails.
                            t.HasCheckConstraint("CK_ProjectExecutionGoals_CapturedFrames", "\"CapturedFrames\" >= 0 AND \"CapturedFrames\" <= \"PlannedFrames\"");

                            // PlannedFrames must be at least 1, so a row with nothing planned
                            // cannot be stored.
                            t.HasCheckConstraint("CK_ProjectExecutionGoals_PlannedFrames", "\"PlannedFrames\" > 0");

                            // ReleasedFrames follows the same 0-to-PlannedFrames range as
                            // CapturedFrames.
                            t.HasCheckConstraint("CK_ProjectExecutionGoals_ReleasedFrames", "\"ReleasedFrames\" >= 0 AND \"ReleasedFrames\" <= \"PlannedFrames\"");
                        });
                });

            // The quality verdict on one captured photo for one capture intent. It stores FWHM in
            // pixels and arcseconds, eccentricity, star count, an automatic decision, a manual
            // override, the effective decision and reason codes as JSON. Every parent link is
            // Restrict, so while an assessment exists, its intent, execution, goal, panel, project
            // and target cannot be deleted.
            modelBuilder.Entity("IxvoRia.Api.Models.Projects.ProjectFrameAssessment", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("AutomaticDecision")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    // CaptureIntentId and PhotoId are each unique, so an intent has at most one
                    // assessment and a photo is assessed at most once.
                    b.Property<Guid>("CaptureIntentId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<double?>("Eccentricity")
                        .HasColumnType("REAL");

                    b.Property<string>("EffectiveDecision")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("EvaluatedAt")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ExecutionId")
                        .HasColumnType("TEXT");

                    b.Property<double?>("FwhmArcseconds")
                        .HasColumnType("REAL");

                    b.Property<double?>("FwhmPixels")
                        .HasColumnType("REAL");

                    b.Property<Guid>("GoalId")
                        .HasColumnType("TEXT");

                    // ManualOverride is required, so the absence of an override has to be stored
                    // as some value rather than as NULL.
                    b.Property<string>("ManualOverride")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("MosaicPanelId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("PhotoId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ProjectId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ReasonCodesJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int?>("StarCount")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("TargetId")
                        .HasColumnType("TEXT");

                    b.Property<string>("UpdatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("CaptureIntentId")
                        .IsUnique();

                    b.HasIndex("ExecutionId");

                    b.HasIndex("GoalId");

                    b.HasIndex("MosaicPanelId");

                    b.HasIndex("PhotoId")
                        .IsUnique();

                    // (ProjectId, GoalId, EffectiveDecision) serves counting a project's frames
                    // per goal and decision, and the Target variant does the same per target.
                    // Neither index helps a query on the decision alone.
                    b.HasIndex("ProjectId", "GoalId", "EffectiveDecision");

                    b.HasIndex("TargetId", "GoalId", "EffectiveDecision");

                    b.ToTable("ProjectFrameAssessments", (string)null);
                });

            // One panel of a target's mosaic, placed by right ascension in hours and declination
            // in degrees, with a label, a sort position and an optional grid row and column.
            // Panels are deleted with their target. A panel used by an execution, capture intent
            // or frame assessment cannot be deleted, because those links are Restrict.
            modelBuilder.Entity("IxvoRia.Api.Models.Projects.ProjectMosaicPanel", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<int?>("Column")
                        .HasColumnType("INTEGER");

                    b.Property<double>("DecDegrees")
                        .HasColumnType("REAL");

                    b.Property<string>("Epoch")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Label")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<double>("RaHours")
                        .HasColumnType("REAL");

                    b.Property<int?>("Row")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("TargetId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Within one target, each Label can be used only once.
                    b.HasIndex("TargetId", "Label")
                        .IsUnique();

                    // Within one target, each SortOrder can be used only once. Swapping two
                    // panels' positions one row at a time passes through a duplicate, which this
                    // index rejects.
                    b.HasIndex("TargetId", "SortOrder")
                        .IsUnique();

                    // Grid cells are unique only for placed panels. The filter skips rows without
                    // a position, so many unplaced panels can coexist, while a cell such as (T, 1,
                    // 2) can appear only once.
                    b.HasIndex("TargetId", "Row", "Column")
                        .IsUnique()
                        .HasFilter("\"Row\" IS NOT NULL AND \"Column\" IS NOT NULL");

                    b.ToTable("ProjectMosaicPanels", null, t =>
                        {
                            // Declination must lie between -90 and 90 inclusive: 90 passes, and
                            // 90.5 fails.
                            t.HasCheckConstraint("CK_ProjectMosaicPanels_DecDegrees", "\"DecDegrees\" >= -90 AND \"DecDegrees\" <= 90");

                            // Row and Column are set together or not at all. (NULL, NULL) and (1,
                            // 2) pass, while (1, NULL) fails, because both IS NULL tests must give
                            // the same truth value.
                            t.HasCheckConstraint("CK_ProjectMosaicPanels_Position", "(\"Row\" IS NULL) = (\"Column\" IS NULL)");

                            // Right ascension in hours must be at least 0 and below 24: 0 and
                            // 23.99 pass, but 24 fails, so a value of 24 h has to be wrapped to 0
                            // before saving.
                            t.HasCheckConstraint("CK_ProjectMosaicPanels_RaHours", "\"RaHours\" >= 0 AND \"RaHours\" < 24");
                        });
                });

            // Links an imaging Session to a project target, keyed by (TargetId, SessionId), with
            // ProjectId stored alongside and an optional first execution id. All three
            // relationships are Restrict, so a linked project, target or session cannot be deleted
            // while this row exists.
            modelBuilder.Entity("IxvoRia.Api.Models.Projects.ProjectSession", b =>
                {
                    b.Property<Guid>("TargetId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("SessionId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("FirstExecutionId")
                        .HasColumnType("TEXT");

                    b.Property<string>("LinkedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ProjectId")
                        .HasColumnType("TEXT");

                    // The key leads with TargetId, so lookups by target use the key itself.
                    // SessionId and ProjectId each get their own index for reverse lookups and for
                    // the Restrict checks.
                    b.HasKey("TargetId", "SessionId");

                    b.HasIndex("ProjectId");

                    b.HasIndex("SessionId");

                    b.ToTable("ProjectSessions", (string)null);
                });

            // One sky target of an imaging project, positioned by right ascension in hours and
            // declination in degrees. It carries optional quality limits, darkness and sun-offset
            // settings, mosaic reference values and acquisition settings as JSON. It is deleted
            // with its project and cascades to its goals, constraints and panels. It cannot be
            // deleted while executions, frame assessments, capture intents or project sessions
            // reference it.
            modelBuilder.Entity("IxvoRia.Api.Models.Projects.ProjectTarget", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("AcquisitionSettingsJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // DarknessRequirement, Mode and MosaicPlanMode are required and have the
                    // database defaults "AstronomicalTwilight", "Single" and "PanelFirst". Each
                    // default applies when an insert omits the column.
                    b.Property<string>("DarknessRequirement")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(30)
                        .HasColumnType("TEXT")
                        .HasDefaultValue("AstronomicalTwilight");

                    b.Property<double>("DecDegrees")
                        .HasColumnType("REAL");

                    b.Property<string>("Epoch")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Label")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<double?>("MaxEccentricity")
                        .HasColumnType("REAL");

                    b.Property<double?>("MaxFwhmArcseconds")
                        .HasColumnType("REAL");

                    b.Property<int?>("MinStarCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Mode")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
                        .HasDefaultValue("Single");

                    b.Property<string>("MosaicPlanMode")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
                        .HasDefaultValue("PanelFirst");

                    b.Property<double?>("MosaicReferenceHeightDegrees")
                        .HasColumnType("REAL");

                    b.Property<double?>("MosaicReferenceRotationDegrees")
                        .HasColumnType("REAL");

                    b.Property<double?>("MosaicReferenceWidthDegrees")
                        .HasColumnType("REAL");

                    b.Property<Guid>("ProjectId")
                        .HasColumnType("TEXT");

                    b.Property<double>("RaHours")
                        .HasColumnType("REAL");

                    b.Property<double?>("RequiredCameraRotationDegrees")
                        .HasColumnType("REAL");

                    b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("SpaceObjectId")
                        .HasColumnType("TEXT");

                    // Both sun offsets default to 0 minutes and have no range check, so negative
                    // values can be stored.
                    b.Property<int>("SunriseOffsetMinutes")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<int>("SunsetOffsetMinutes")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<Guid?>("TelescopeId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("SpaceObjectId");

                    b.HasIndex("TelescopeId");

                    // Each target within a project needs a distinct SortOrder. Reordering two
                    // targets by writing their new values one row at a time passes through a
                    // duplicate, which this index rejects.
                    b.HasIndex("ProjectId", "SortOrder")
                        .IsUnique();

                    b.ToTable("ProjectTargets", null, t =>
                        {
                            // The same -90 to 90 declination rule as on mosaic panels applies
                            // here.
                            t.HasCheckConstraint("CK_ProjectTargets_DecDegrees", "\"DecDegrees\" >= -90 AND \"DecDegrees\" <= 90");

                            // MaxEccentricity must be NULL or at least 0 and below 1: 0.5 passes,
                            // 1 fails, and NULL passes.
                            t.HasCheckConstraint("CK_ProjectTargets_MaxEccentricity", "\"MaxEccentricity\" IS NULL OR (\"MaxEccentricity\" >= 0 AND \"MaxEccentricity\" < 1)");

                            // MaxFwhmArcseconds must be NULL or greater than zero: 3.2 passes, and
                            // 0 fails.
                            t.HasCheckConstraint("CK_ProjectTargets_MaxFwhmArcseconds", "\"MaxFwhmArcseconds\" IS NULL OR \"MaxFwhmArcseconds\" > 0");

                            // MinStarCount must be NULL or at least 0, so -1 fails.
                            t.HasCheckConstraint("CK_ProjectTargets_MinStarCount", "\"MinStarCount\" IS NULL OR \"MinStarCount\" >= 0");

                            // The same right-ascension rule as on panels applies: at least 0 hours
                            // and below 24.
                            t.HasCheckConstraint("CK_ProjectTargets_RaHours", "\"RaHours\" >= 0 AND \"RaHours\" < 24");
                        });
                });

            // Binds one project to one telescope, unique per pair. It has an IsEnabled switch that
            // defaults to true, an optional acquisition sequence, an evaluation schedule, a
            // failure counter and pause time, a retry time, and the last results as JSON. It is
            // deleted with its project, but the telescope cannot be deleted while it is assigned.
            // An assignment that has executions cannot be deleted, because executions Restrict it.
            modelBuilder.Entity("IxvoRia.Api.Models.Projects.ProjectTelescopeAssignment", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("AcquisitionSequenceId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ActivatedAt")
                        .HasColumnType("TEXT");

                    b.Property<bool>("AutomationTouchedRig")
                        .HasColumnType("INTEGER");

                    // ConsecutiveFailures is checked to be 0 or more, so an update that would take
                    // it below zero fails.
                    b.Property<int>("ConsecutiveFailures")
                        .HasColumnType("INTEGER");

                    b.Property<string>("FailurePausedAt")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsEnabled")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<string>("LastAutofocusAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastEligibilityJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastEvaluatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastFailure")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<string>("NextEvaluationAt")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ProjectId")
                        .HasColumnType("TEXT");

                    b.Property<string>("QualityOverridesJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("RetryNotBefore")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("TelescopeId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AcquisitionSequenceId");

                    // NextEvaluationAt is text, so this index orders due times as strings. A query
                    // for rows due before a given time only returns the right rows if every value
                    // uses one sortable format.
                    b.HasIndex("NextEvaluationAt");

                    b.HasIndex("ProjectId", "TelescopeId")
                        .IsUnique();

                    // (TelescopeId, IsEnabled) lists a telescope's enabled or disabled
                    // assignments. Its TelescopeId lead column also backs the Restrict check from
                    // Telescope.
                    b.HasIndex("TelescopeId", "IsEnabled");

                    b.ToTable("ProjectTelescopeAssignments", null, t =>
                        {
                            t.HasCheckConstraint("CK_ProjectTelescopeAssignments_ConsecutiveFailures", "\"ConsecutiveFailures\" >= 0");
                        });
                });

            // A reusable sequence definition with canvas layout as JSON, a name and description,
            // schema and system versions, and optional system keys. Its items, links and variables
            // are deleted with it. Role bindings and telescope procedures that reference it block
            // the delete, while assignments and instances only lose the reference.
            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.Sequence", b =>
                {
                    b.Property<Guid>("Id")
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

                    b.Property<string>("OriginSystemKey")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<int>("SchemaVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SystemKey")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<int>("SystemVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("UpdatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // SystemKey is unique only where it is set. Any number of sequences can have
                    // no key, while each non-null key belongs to exactly one sequence.
                    // OriginSystemKey has no index.
                    b.HasIndex("SystemKey")
                        .IsUnique()
                        .HasFilter("\"SystemKey\" IS NOT NULL");

                    b.ToTable("Sequences", (string)null);
                });

            // One run of a sequence on a telescope. It keeps its own JSON copies of the
            // definition, input values, variables and outputs, along with a desired state, a
            // status, debug state and the next item to run. DefinitionSnapshotJson is required,
            // and SequenceId is cleared rather than cascaded when the sequence is deleted, so the
            // run keeps its definition text. Deleting the instance cascades to its step runs and
            // watcher runs.
            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.SequenceInstance", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("CompletedAt")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ControllerId")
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

                    // DesiredState is capped at 10 characters, narrower than Status at 20.
                    b.Property<string>("DesiredState")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnType("TEXT");

                    b.Property<string>("ErrorMessage")
                        .HasColumnType("TEXT");

                    b.Property<string>("InputValuesJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("NextItemId")
                        .HasColumnType("TEXT");

                    // Origin is required, and the database sets it to "User" when an insert leaves
                    // it out.
                    b.Property<string>("Origin")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
                        .HasDefaultValue("User");

                    b.Property<string>("OutputValuesJson")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ProjectExecutionId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("SequenceId")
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

                    b.Property<Guid?>("TelescopeId")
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

                    // At most one instance can be linked to each project execution. The filter
                    // leaves rows with a NULL ProjectExecutionId out of the index, so instances
                    // without an execution are unlimited. The one-to-one relationship clears this
                    // column when the execution is deleted.
                    b.HasIndex("ProjectExecutionId")
                        .IsUnique()
                        .HasFilter("\"ProjectExecutionId\" IS NOT NULL");

                    b.ToTable("SequenceInstances", (string)null);
                });

            // One action node of a sequence, with an action type id, display name, canvas
            // position, JSON config, error handling, retry count and delay, and a breakpoint flag.
            // It is deleted with its sequence, and its parameter bindings are deleted with it.
            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.SequenceItem", b =>
                {
                    b.Property<Guid>("Id")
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

                    // RetryCount and RetryDelaySeconds have no check constraints, so negative
                    // values can be stored.
                    b.Property<int>("RetryCount")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RetryDelaySeconds")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("SequenceId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("SequenceId");

                    b.ToTable("SequenceItems", (string)null);
                });

            // Binds one named parameter of an item, in one Direction, either to a JSON literal or
            // to a sequence variable. Bindings are deleted with their item. A variable that any
            // binding references cannot be deleted directly, because of the Restrict rule.
            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.SequenceItemBinding", b =>
                {
                    b.Property<Guid>("Id")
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

                    b.Property<Guid>("SequenceItemId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("VariableId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("VariableId");

                    b.HasIndex("SequenceItemId", "Direction", "ParameterName")
                        .IsUnique();

                    b.ToTable("SequenceItemBindings", (string)null);
                });

            // A directed edge from one item's output port to another item's input port. The ports
            // default to "Out" and "In" when an insert leaves them out. Links are deleted with
            // their sequence.
            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.SequenceLink", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // FromItemId and ToItemId have no relationships configured. Deleting an item
                    // alone leaves any links that name it until the whole sequence is deleted and
                    // cascades them.
                    b.Property<Guid>("FromItemId")
                        .HasColumnType("TEXT");

                    b.Property<string>("FromPort")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(30)
                        .HasColumnType("TEXT")
                        .HasDefaultValue("Out");

                    b.Property<Guid>("SequenceId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ToItemId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ToPort")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(30)
                        .HasColumnType("TEXT")
                        .HasDefaultValue("In");

                    b.HasKey("Id");

                    b.HasIndex("SequenceId");

                    b.HasIndex("ToItemId");

                    // Each output port can start only one link. Item A with ports P1 and P2 can
                    // start two links, one per port, but a second link from (A, P1) fails. The
                    // ToItemId index is not unique, so several links can enter the same item.
                    b.HasIndex("FromItemId", "FromPort")
                        .IsUnique();

                    b.ToTable("SequenceLinks", (string)null);
                });

            // Assigns a sequence to a role, keyed by the role string itself. Each RoleKey
            // therefore names exactly one sequence, and rebinding a role means updating its row.
            // The key has no value generation, so callers supply it. The Restrict link blocks
            // deleting any sequence that fills a role.
            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.SequenceRoleBinding", b =>
                {
                    b.Property<string>("RoleKey")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("BoundAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("SequenceId")
                        .HasColumnType("TEXT");

                    b.HasKey("RoleKey");

                    b.HasIndex("SequenceId");

                    b.ToTable("SequenceRoleBindings", (string)null);
                });

            // Records one item execution within an instance: the attempt, inputs, outputs,
            // variable writes, checkpoint, chosen out-port, status, a lane that defaults to
            // "Main", and times. A step run is deleted with its instance, or with the watcher run
            // that produced it, whichever is deleted first.
            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.SequenceStepRun", b =>
                {
                    b.Property<Guid>("Id")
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

                    b.Property<string>("ExecutionLane")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
                        .HasDefaultValue("Main");

                    b.Property<string>("InputsJson")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("InstanceId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ItemId")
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

                    b.Property<Guid?>("WatcherRunId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("WatcherRunId");

                    b.HasIndex("InstanceId", "ItemId");

                    // Seq numbers each step once within an instance, so (I, 5) cannot repeat and
                    // an instance's steps have a strict order. The (InstanceId, ItemId) index
                    // finds every run of one item.
                    b.HasIndex("InstanceId", "Seq")
                        .IsUnique();

                    b.ToTable("SequenceStepRuns", (string)null);
                });

            // A named variable of a sequence, with a type, scope, description and a default stored
            // as JSON. Names are unique within a sequence, and variables are deleted with their
            // sequence. A variable that an item binding still references cannot be deleted
            // directly.
            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.SequenceVariable", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("DefaultValueJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    // DisplayName has no length cap, unlike Name, which allows 100 characters, and
                    // Description, which allows 500.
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

                    b.Property<Guid>("SequenceId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("SequenceId", "Name")
                        .IsUnique();

                    b.ToTable("SequenceVariables", (string)null);
                });

            // One triggering of a watcher item within an instance. It records a phase, an attempt
            // number, required JSON settings and target, mount state before and after, the
            // interrupted item and step run, and the item to continue with. It is deleted with its
            // instance, and its step runs are deleted with it.
            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.SequenceWatcherRun", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<int>("Attempt")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CompletedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("ErrorMessage")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("HandlerNextItemId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("InstanceId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("InterruptedItemId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("InterruptedStepRunId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Phase")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("PostMountStateJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("PreMountStateJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("SettingsJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("TargetJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("TriggeredAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("WatcherItemId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // (InstanceId, Phase) finds an instance's runs in a given phase. (InstanceId,
                    // WatcherItemId, TriggeredAt) orders one watcher's triggers by their text
                    // timestamps.
                    b.HasIndex("InstanceId", "Phase");

                    b.HasIndex("InstanceId", "WatcherItemId", "TriggeredAt");

                    b.ToTable("SequenceWatcherRuns", (string)null);
                });

            // One imaging session with start and completion times, an integer status, notes, and
            // an optional telescope, controller and target object, plus deletion fields and a
            // reindex request time. Its photo buckets, bias assignments and collaboration
            // attachments are deleted with it. A session cannot be deleted while a project session
            // links it, and it is itself deleted when its SpaceObject is deleted.
            modelBuilder.Entity("IxvoRia.Api.Models.Session", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("CollaborationProjectId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CompletedAt")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("DefaultBiasBucketId")
                        .HasColumnType("TEXT");

                    // DeletedAt and ReindexRequestedAt are DateTimeOffset values stored as TEXT,
                    // while StartedAt and CompletedAt are plain strings.
                    b.Property<DateTimeOffset?>("DeletedAt")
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

                    b.Property<Guid?>("TelescopeId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("CollaborationProjectId");

                    b.HasIndex("TelescopeControllerId");

                    b.HasIndex("TelescopeId", "ExternalId");

                    // (SpaceObjectId, TelescopeId, Status) finds the sessions for one target on
                    // one telescope in a given state. (TelescopeId, ExternalId) matches external
                    // ids per telescope. Neither index is unique.
                    b.HasIndex("SpaceObjectId", "TelescopeId", "Status");

                    b.ToTable("Sessions", (string)null);
                });

            // Chooses a bias bucket for a session, optionally for one gain. Both links cascade, so
            // the row disappears with either the session or the bucket. (SessionId, Gain) is not
            // unique, so two buckets can be assigned to the same gain.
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

                    b.ToTable("SessionBiasAssignments", (string)null);
                });

            // A named sky object. Deleting one cascades to its sessions, and from them to their
            // buckets and photos, and also to its processed images. It clears collaboration
            // project targets that point at it. The delete is blocked while any project target
            // references it.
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

                    b.Property<DateTimeOffset?>("DeletedAt")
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

                    // A second object with the same Name fails on insert.
                    b.HasIndex("Name")
                        .IsUnique();

                    b.ToTable("SpaceObjects", (string)null);
                });

            // A named stacking job with processing status, stage, times, log, error, registration
            // warning and result path, plus deletion fields. Deleting it cascades to its light
            // entries, bias assignments, result photos, processed images, processing runs and
            // shares.
            modelBuilder.Entity("IxvoRia.Api.Models.Stack", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("CollaborationProjectId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("DeletedAt")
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

                    // ProcessingStatus is required free text with no length cap, while the stage,
                    // times, log and error beside it are optional.
                    b.Property<string>("ProcessingStatus")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("RegistrationWarning")
                        .HasColumnType("TEXT");

                    b.Property<string>("ResultPath")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("CollaborationProjectId");

                    b.ToTable("Stacks", (string)null);
                });

            // Records, for one stack, the bias bucket used for one session's frames. The bucket
            // link is optional and is cleared when that bucket is deleted. Deleting the stack or
            // the session removes the row.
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

                    // Each stack holds one choice per session: a second (S, X) row fails, so
                    // changing the bias for a session means updating the existing row.
                    b.HasIndex("StackId", "SessionId")
                        .IsUnique();

                    b.ToTable("StackBiasAssignments", (string)null);
                });

            // One light bucket included in a stack, with optional dark and flat buckets, an
            // include switch and an auto-accept flag. While a bucket is any stack's light entry,
            // it cannot be deleted because of the Restrict rule. Dark and flat links are cleared
            // instead when those buckets go.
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

                    b.Property<bool>("IsIncluded")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("LightBucketId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("StackId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("DarkBucketId");

                    b.HasIndex("FlatBucketId");

                    b.HasIndex("LightBucketId");

                    // A bucket can appear as a light entry only once per stack, though different
                    // stacks may each include it.
                    b.HasIndex("StackId", "LightBucketId")
                        .IsUnique();

                    b.ToTable("StackLightEntries", (string)null);
                });

            // Per-photo approval within a light entry. The row is removed when either the entry or
            // the photo is deleted.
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

                    // Each photo appears once per entry. The separate PhotoId index backs the
                    // cascade from Photo.
                    b.HasIndex("StackLightEntryId", "PhotoId")
                        .IsUnique();

                    b.ToTable("StackLightEntryPhotos", (string)null);
                });

            // A share of one stack with the same fields and length caps as PhotoShare. Its Token
            // is unique, and the share is deleted with its stack.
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

                    b.ToTable("StackShares", (string)null);
                });

            // A rig with alias, optics and camera values, site position, last camera rotation,
            // polar-alignment state and get-ready links, optionally attached to a controller.
            // Deleting it cascades to its procedures, filter mappings and calibration shares and
            // clears the collaboration links that name it. The delete is blocked while sessions,
            // project targets or project assignments reference it.
            modelBuilder.Entity("IxvoRia.Api.Models.Telescope", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Alias")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("AutomaticGetReadyInstanceId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CameraModel")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("CameraRotationCapturedAt")
                        .HasColumnType("TEXT");

                    b.Property<double?>("CameraRotationDegrees")
                        .HasColumnType("REAL");

                    b.Property<Guid?>("CameraRotationPhotoId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // EndOfNightGraceMinutes defaults to 15 in the database when an insert leaves
                    // it out, and the check constraint below bounds it.
                    b.Property<int>("EndOfNightGraceMinutes")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(15);

                    b.Property<int?>("FocalLength")
                        .HasColumnType("INTEGER");

                    b.Property<string>("GetReadyError")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("GetReadyInstanceId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<double?>("PixelSize")
                        .HasColumnType("REAL");

                    // PolarAlignmentCheckIntervalHours defaults to 16 and
                    // PolarAlignmentToleranceArcminutes to 1.0. Both defaults are applied by the
                    // database when an insert leaves the column out, and neither column has a
                    // range check.
                    b.Property<int>("PolarAlignmentCheckIntervalHours")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(16);

                    b.Property<string>("PolarAlignmentCheckedAt")
                        .HasColumnType("TEXT");

                    b.Property<double?>("PolarAlignmentErrorArcminutes")
                        .HasColumnType("REAL");

                    b.Property<string>("PolarAlignmentMeasuredAt")
                        .HasColumnType("TEXT");

                    b.Property<double>("PolarAlignmentToleranceArcminutes")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("REAL")
                        .HasDefaultValue(1.0);

                    b.Property<string>("ProjectReadyAt")
                        .HasColumnType("TEXT");

                    // SiteLatitude and SiteLongitude are nullable REAL values with no range check.
                    b.Property<double?>("SiteLatitude")
                        .HasColumnType("REAL");

                    b.Property<double?>("SiteLongitude")
                        .HasColumnType("REAL");

                    b.Property<Guid?>("TelescopeControllerId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TelescopeControllerId");

                    b.ToTable("Telescopes", null, t =>
                        {
                            // The bounds are inclusive: 0 and 720, which is 12 hours, pass, while
                            // -1 and 721 fail.
                            t.HasCheckConstraint("CK_Telescopes_EndOfNightGraceMinutes", "\"EndOfNightGraceMinutes\" >= 0 AND \"EndOfNightGraceMinutes\" <= 720");
                        });
                });

            // Records which calibration frame kinds, bias, dark and flat, two telescopes share.
            // Deleting either telescope removes the row.
            modelBuilder.Entity("IxvoRia.Api.Models.TelescopeCalibrationShare", b =>
                {
                    b.Property<Guid>("Id")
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

                    b.Property<Guid>("TelescopeAId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("TelescopeBId")
                        .HasColumnType("TEXT");

                    b.Property<string>("UpdatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TelescopeBId");

                    // The pair index is ordered: a second (A, B) row fails, but (A, B) and (B, A)
                    // are different keys. TelescopeBId gets its own index because it is not the
                    // leading column.
                    b.HasIndex("TelescopeAId", "TelescopeBId")
                        .IsUnique();

                    b.ToTable("TelescopeCalibrationShares", (string)null);
                });

            // A host machine that drives telescopes. It records network identity, online state,
            // last-seen and last-frame times, JSON-RPC settings, network share settings, a device
            // list as JSON and a type. Deleting it clears TelescopeControllerId on its telescopes,
            // but the delete is blocked while any Session still references it.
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

                    b.Property<string>("LastTelescopeFrameObservedAt")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("LastTelescopeId")
                        .HasColumnType("TEXT");

                    b.Property<string>("MacAddress")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("OnlineSince")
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

                    // Hostname is unique. The index has no IS NOT NULL filter, so how several NULL
                    // hostnames are treated follows the database's own unique-index rules.
                    b.HasIndex("Hostname")
                        .IsUnique();

                    b.ToTable("TelescopeControllers", (string)null);
                });

            // Maps a device filter name on one telescope to a Channel, once per telescope and
            // filter name. Mappings are deleted with their telescope. A channel that any mapping
            // uses cannot be deleted.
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

                    // On telescope T, a filter name can map to only one channel. Remapping it
                    // means updating ChannelId on the existing row, because a second (T, name)
                    // insert fails.
                    b.HasIndex("TelescopeId", "FilterName")
                        .IsUnique();

                    b.ToTable("TelescopeFilterMappings", (string)null);
                });

            // A batch of uploaded files with a status, totals, expiry and last-activity times,
            // optional target bucket, telescope and object, and optional collaboration details.
            // Its files are deleted with it. Its Guid references have no relationships, so deletes
            // elsewhere do not reach the batch.
            modelBuilder.Entity("IxvoRia.Api.Models.UploadBatch", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("CollaborationProjectId")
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

                    b.Property<Guid?>("SpaceObjectId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("TargetBucketId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("TelescopeId")
                        .HasColumnType("TEXT");

                    // TotalBytes is 64-bit and TotalFiles is 32-bit. No constraint ties either
                    // total to the UploadFile rows.
                    b.Property<long>("TotalBytes")
                        .HasColumnType("INTEGER");

                    b.Property<int>("TotalFiles")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("CollaborationProjectId");

                    b.HasIndex("Status");

                    b.ToTable("UploadBatches", (string)null);
                });

            // One file within a batch, with its declared size, name, status and an optional
            // transfer id. It is deleted with its batch.
            modelBuilder.Entity("IxvoRia.Api.Models.UploadFile", b =>
                {
                    b.Property<Guid>("Id")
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

                    b.Property<Guid>("UploadBatchId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // TusFileId is indexed but not unique, so a transfer id is found quickly while
                    // the schema still allows duplicates.
                    b.HasIndex("TusFileId");

                    b.HasIndex("UploadBatchId");

                    b.ToTable("UploadFiles", (string)null);
                });

            // A settings row with an integer key, holding scan and sync options, tolerances,
            // paths, theme choices, network share and remote-access credentials, onboarding and
            // migration flags, and version counters. Most options are nullable, so a row can hold
            // NULL for any of them. RemoteAccessConnectionLevel and RemoteAccessProvider are
            // required.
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

                    // MetadataVersion and ThumbnailVersion are non-null integers with no database
                    // default declared.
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

                    // SyncCutoffUtc is a nullable DateTime stored as TEXT, the only DateTime-typed
                    // column in the model; the other times use strings or DateTimeOffset.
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

                    b.ToTable("UserSettings", (string)null);
                });

            // A tracked unit of work with a type, title, optional lane and correlation id, JSON
            // payload and result, progress counters and message, a status, and times.
            modelBuilder.Entity("IxvoRia.Api.Models.WorkTask", b =>
                {
                    b.Property<Guid>("Id")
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

                    // CreatedAt is indexed as text, so ordering tasks by creation time through
                    // this index relies on a sortable text format. Status gets its own index for
                    // filtering by state.
                    b.HasIndex("CreatedAt");

                    b.HasIndex("Status");

                    // (Type, CorrelationId) finds the tasks of one type tied to a correlation id.
                    // It is not unique, so the same pair can occur more than once.
                    b.HasIndex("Type", "CorrelationId");

                    b.ToTable("WorkTasks", (string)null);
                });

            // The second pass sets foreign keys and delete rules for each dependent entity.
            // Cascade deletes the dependents, SetNull clears an optional foreign key, and Restrict
            // makes deleting the principal fail while dependents exist. Here the collaborator and
            // requirement links cascade, so removing either one deletes the frame.
            modelBuilder.Entity("IxvoRia.Api.Models.CollaborationApplicationFrame", b =>
                {
                    b.HasOne("IxvoRia.Api.Models.Collaborator", "Collaborator")
                        .WithMany("ApplicationFrames")
                        .HasForeignKey("CollaboratorId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // There is no IsRequired call, in line with the nullable PhotoId column. When
                    // the Photo is deleted, the frame stays and PhotoId becomes NULL.
                    b.HasOne("IxvoRia.Api.Models.Photo", "Photo")
                        .WithMany()
                        .HasForeignKey("PhotoId")
                        .OnDelete(DeleteBehavior.SetNull);

                    // WithMany() with no argument means CollaborationApplicationRequirement
                    // exposes no collection of frames, so the relationship can be navigated only
                    // from this side.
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
                    // Restrict: a channel named by any requirement cannot be deleted until that
                    // requirement is removed or points elsewhere.
                    b.HasOne("IxvoRia.Api.Models.Channel", "Channel")
                        .WithMany()
                        .HasForeignKey("ChannelId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // The cascade from the project also removes each requirement's frames, through
                    // the frames' own Requirement cascade.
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
                    // The upload log's only relationship is this one, so deleting the joined
                    // collaboration deletes its logs.
                    b.HasOne("IxvoRia.Api.Models.JoinedCollaboration", "JoinedCollaboration")
                        .WithMany()
                        .HasForeignKey("JoinedCollaborationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("JoinedCollaboration");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.CollaborationExternalStateMap", b =>
                {
                    // External-state maps are likewise deleted with their joined collaboration.
                    b.HasOne("IxvoRia.Api.Models.JoinedCollaboration", "JoinedCollaboration")
                        .WithMany()
                        .HasForeignKey("JoinedCollaborationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("JoinedCollaboration");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.CollaborationProject", b =>
                {
                    // Both links are optional and use SetNull: deleting the host Telescope or the
                    // target SpaceObject keeps the project and clears the reference.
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

                    // A collaborator's deletion cascades here as well. Deleting a
                    // CollaborationProject therefore reaches these rows by two paths: directly,
                    // and through its collaborators.
                    b.HasOne("IxvoRia.Api.Models.Collaborator", "Collaborator")
                        .WithMany()
                        .HasForeignKey("CollaboratorId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Required Cascade from Session: any way a session is deleted, including from
                    // a deleted SpaceObject, also removes its collaboration attachments.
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
                    // Collaborators are created and deleted with their project, and the project's
                    // Collaborators collection is the other side of this link.
                    b.HasOne("IxvoRia.Api.Models.CollaborationProject", "CollaborationProject")
                        .WithMany("Collaborators")
                        .HasForeignKey("CollaborationProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // SetNull: removing the contributor's telescope keeps the collaborator and
                    // clears ContributorTelescopeId.
                    b.HasOne("IxvoRia.Api.Models.Telescope", "ContributorTelescope")
                        .WithMany()
                        .HasForeignKey("ContributorTelescopeId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("CollaborationProject");

                    b.Navigation("ContributorTelescope");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.JoinedCollaborationScopeItem", b =>
                {
                    // ScopeItems is the collection side of this link on JoinedCollaboration.
                    b.HasOne("IxvoRia.Api.Models.JoinedCollaboration", "JoinedCollaboration")
                        .WithMany("ScopeItems")
                        .HasForeignKey("JoinedCollaborationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("JoinedCollaboration");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Photo", b =>
                {
                    // Restrict on ManualChannel: a channel pinned on any photo cannot be deleted.
                    b.HasOne("IxvoRia.Api.Models.Channel", "ManualChannel")
                        .WithMany()
                        .HasForeignKey("ManualChannelId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // This link is optional but uses Cascade. A photo without a bucket is
                    // unaffected, while deleting a bucket deletes its photos and, through their
                    // own cascades, their metadata, shares and stack-entry approvals.
                    b.HasOne("IxvoRia.Api.Models.PhotoBucket", "PhotoBucket")
                        .WithMany("Photos")
                        .HasForeignKey("PhotoBucketId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // The same rule applies to a Stack's result photos: deleting the stack deletes
                    // them.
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
                    // Restrict: a channel assigned to any bucket cannot be deleted.
                    b.HasOne("IxvoRia.Api.Models.Channel", "Channel")
                        .WithMany()
                        .HasForeignKey("ChannelId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Required Cascade from Session: removing a session removes its buckets and
                    // then their photos. If a bucket is some stack's light bucket, its Restrict
                    // makes the whole delete fail.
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
                    // HasForeignKey names the dependent type explicitly because, in a one-to-one
                    // link, WithOne alone does not say which side holds the key; here
                    // PhotoMetadata holds PhotoId.
                    b.HasOne("IxvoRia.Api.Models.Photo", "Photo")
                        .WithOne("Metadata")
                        .HasForeignKey("IxvoRia.Api.Models.PhotoMetadata", "PhotoId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Photo");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.PhotoShare", b =>
                {
                    // Shares of a photo are deleted with it.
                    b.HasOne("IxvoRia.Api.Models.Photo", "Photo")
                        .WithMany("Shares")
                        .HasForeignKey("PhotoId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Photo");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Procedures.TelescopeProcedure", b =>
                {
                    // Restrict: a sequence used by any procedure cannot be deleted until that
                    // procedure is cleared or removed.
                    b.HasOne("IxvoRia.Api.Models.Sequencing.Sequence", "Sequence")
                        .WithMany()
                        .HasForeignKey("SequenceId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // The cascade from Telescope removes its procedures.
                    b.HasOne("IxvoRia.Api.Models.Telescope", "Telescope")
                        .WithMany()
                        .HasForeignKey("TelescopeId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Sequence");

                    b.Navigation("Telescope");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.ProcessedPhoto", b =>
                {
                    // Required Cascade: deleting a SpaceObject deletes its processed images and
                    // their shares. Runs that point at those images get ProcessedPhotoId set to
                    // NULL.
                    b.HasOne("IxvoRia.Api.Models.SpaceObject", "SpaceObject")
                        .WithMany()
                        .HasForeignKey("SpaceObjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // An optional Cascade from Stack, with the Stack's ProcessedPhotos collection
                    // as the other side.
                    b.HasOne("IxvoRia.Api.Models.Stack", "Stack")
                        .WithMany("ProcessedPhotos")
                        .HasForeignKey("StackId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("SpaceObject");

                    b.Navigation("Stack");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.ProcessedPhotoRun", b =>
                {
                    // SetNull keeps the run record after its output image is deleted.
                    b.HasOne("IxvoRia.Api.Models.ProcessedPhoto", "ProcessedPhoto")
                        .WithMany()
                        .HasForeignKey("ProcessedPhotoId")
                        .OnDelete(DeleteBehavior.SetNull);

                    // WithMany() with no collection means Stack exposes no navigation to its runs,
                    // yet deleting the stack still cascades to them.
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
                    // Processed-image shares are deleted with the image.
                    b.HasOne("IxvoRia.Api.Models.ProcessedPhoto", "ProcessedPhoto")
                        .WithMany("Shares")
                        .HasForeignKey("ProcessedPhotoId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("ProcessedPhoto");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Projects.ProjectCaptureIntent", b =>
                {
                    // Deleting an execution deletes its capture intents. If any of those intents
                    // has a frame assessment, the assessment's Restrict rule stops that delete.
                    b.HasOne("IxvoRia.Api.Models.Projects.ProjectExecution", "Execution")
                        .WithMany("CaptureIntents")
                        .HasForeignKey("ExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Restrict from the goal: a goal with capture intents cannot be deleted, which
                    // in turn blocks a target's cascade to that goal.
                    b.HasOne("IxvoRia.Api.Models.Projects.ProjectChannelGoal", "Goal")
                        .WithMany("CaptureIntents")
                        .HasForeignKey("GoalId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // An optional panel link with Restrict: a panel that an intent uses cannot be
                    // deleted.
                    b.HasOne("IxvoRia.Api.Models.Projects.ProjectMosaicPanel", "MosaicPanel")
                        .WithMany()
                        .HasForeignKey("MosaicPanelId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // The null navigation name gives the intent no Target property. The foreign
                    // key and its Restrict rule are still enforced on TargetId.
                    b.HasOne("IxvoRia.Api.Models.Projects.ProjectTarget", null)
                        .WithMany()
                        .HasForeignKey("TargetId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Execution");

                    b.Navigation("Goal");

                    b.Navigation("MosaicPanel");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Projects.ProjectChannelGoal", b =>
                {
                    // Restrict: a channel used by any goal cannot be deleted.
                    b.HasOne("IxvoRia.Api.Models.Channel", "Channel")
                        .WithMany()
                        .HasForeignKey("ChannelId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // A target owns its goals, and deleting a target deletes them, subject to the
                    // goals' own Restrict dependents.
                    b.HasOne("IxvoRia.Api.Models.Projects.ProjectTarget", "Target")
                        .WithMany("Goals")
                        .HasForeignKey("TargetId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Channel");

                    b.Navigation("Target");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Projects.ProjectConstraint", b =>
                {
                    // Constraints have no dependents, so they cascade with their target without
                    // any further checks.
                    b.HasOne("IxvoRia.Api.Models.Projects.ProjectTarget", "Target")
                        .WithMany("Constraints")
                        .HasForeignKey("TargetId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Target");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Projects.ProjectExecution", b =>
                {
                    // Every parent of an execution uses Restrict, so the assignment, panel,
                    // project and target all stay undeletable while even one execution references
                    // them.
                    b.HasOne("IxvoRia.Api.Models.Projects.ProjectTelescopeAssignment", "Assignment")
                        .WithMany("Executions")
                        .HasForeignKey("AssignmentId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("IxvoRia.Api.Models.Projects.ProjectMosaicPanel", "MosaicPanel")
                        .WithMany()
                        .HasForeignKey("MosaicPanelId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // ImagingProject cascades to its targets and assignments, but this Restrict
                    // rule on its executions means a project with any execution cannot be deleted
                    // regardless of those cascades.
                    b.HasOne("IxvoRia.Api.Models.Projects.ImagingProject", "Project")
                        .WithMany("Executions")
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("IxvoRia.Api.Models.Projects.ProjectTarget", "Target")
                        .WithMany("Executions")
                        .HasForeignKey("TargetId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Assignment");

                    b.Navigation("MosaicPanel");

                    b.Navigation("Project");

                    b.Navigation("Target");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Projects.ProjectExecutionGoal", b =>
                {
                    // Execution goals are deleted with their execution.
                    b.HasOne("IxvoRia.Api.Models.Projects.ProjectExecution", "Execution")
                        .WithMany("Goals")
                        .HasForeignKey("ExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Restrict: a channel goal with frame accounting in any execution cannot be
                    // deleted.
                    b.HasOne("IxvoRia.Api.Models.Projects.ProjectChannelGoal", "Goal")
                        .WithMany("ExecutionGoals")
                        .HasForeignKey("GoalId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Execution");

                    b.Navigation("Goal");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Projects.ProjectFrameAssessment", b =>
                {
                    // Every link from an assessment is Restrict, so assessments must be removed
                    // before any of their six parents can be deleted.
                    b.HasOne("IxvoRia.Api.Models.Projects.ProjectCaptureIntent", "CaptureIntent")
                        .WithMany("FrameAssessments")
                        .HasForeignKey("CaptureIntentId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("IxvoRia.Api.Models.Projects.ProjectExecution", "Execution")
                        .WithMany("FrameAssessments")
                        .HasForeignKey("ExecutionId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("IxvoRia.Api.Models.Projects.ProjectChannelGoal", "Goal")
                        .WithMany("FrameAssessments")
                        .HasForeignKey("GoalId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("IxvoRia.Api.Models.Projects.ProjectMosaicPanel", "MosaicPanel")
                        .WithMany()
                        .HasForeignKey("MosaicPanelId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("IxvoRia.Api.Models.Projects.ImagingProject", "Project")
                        .WithMany("FrameAssessments")
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("IxvoRia.Api.Models.Projects.ProjectTarget", "Target")
                        .WithMany("FrameAssessments")
                        .HasForeignKey("TargetId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("CaptureIntent");

                    b.Navigation("Execution");

                    b.Navigation("Goal");

                    b.Navigation("MosaicPanel");

                    b.Navigation("Project");

                    b.Navigation("Target");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Projects.ProjectMosaicPanel", b =>
                {
                    // Panels are deleted with their target, but executions, intents and
                    // assessments that reference a panel block that delete.
                    b.HasOne("IxvoRia.Api.Models.Projects.ProjectTarget", "Target")
                        .WithMany("Panels")
                        .HasForeignKey("TargetId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Target");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Projects.ProjectSession", b =>
                {
                    // All three links of a project session are Restrict, so the row has to be
                    // removed before its project, target or session.
                    b.HasOne("IxvoRia.Api.Models.Projects.ImagingProject", "Project")
                        .WithMany("Sessions")
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("IxvoRia.Api.Models.Session", "Session")
                        .WithMany()
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("IxvoRia.Api.Models.Projects.ProjectTarget", "Target")
                        .WithMany("Sessions")
                        .HasForeignKey("TargetId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Project");

                    b.Navigation("Session");

                    b.Navigation("Target");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Projects.ProjectTarget", b =>
                {
                    // Targets are deleted with their project, subject to their own Restrict
                    // dependents.
                    b.HasOne("IxvoRia.Api.Models.Projects.ImagingProject", "Project")
                        .WithMany("Targets")
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Restrict: a SpaceObject used by a target cannot be deleted, which also stops
                    // its cascade to sessions from starting.
                    b.HasOne("IxvoRia.Api.Models.SpaceObject", "SpaceObject")
                        .WithMany()
                        .HasForeignKey("SpaceObjectId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // Optional link with Restrict: while TelescopeId is set, that telescope cannot
                    // be deleted. A NULL value ties the target to no telescope.
                    b.HasOne("IxvoRia.Api.Models.Telescope", "Telescope")
                        .WithMany()
                        .HasForeignKey("TelescopeId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("Project");

                    b.Navigation("SpaceObject");

                    b.Navigation("Telescope");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Projects.ProjectTelescopeAssignment", b =>
                {
                    // SetNull: deleting the acquisition sequence keeps the assignment and clears
                    // AcquisitionSequenceId.
                    b.HasOne("IxvoRia.Api.Models.Sequencing.Sequence", "AcquisitionSequence")
                        .WithMany()
                        .HasForeignKey("AcquisitionSequenceId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.HasOne("IxvoRia.Api.Models.Projects.ImagingProject", "Project")
                        .WithMany("Assignments")
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Restrict from Telescope: a telescope with any assignment cannot be deleted.
                    b.HasOne("IxvoRia.Api.Models.Telescope", "Telescope")
                        .WithMany()
                        .HasForeignKey("TelescopeId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("AcquisitionSequence");

                    b.Navigation("Project");

                    b.Navigation("Telescope");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.SequenceInstance", b =>
                {
                    // One-to-one with SetNull: deleting an execution keeps its instance and clears
                    // ProjectExecutionId. The filtered unique index keeps the pairing at one
                    // instance per execution.
                    b.HasOne("IxvoRia.Api.Models.Projects.ProjectExecution", "ProjectExecution")
                        .WithOne("SequenceInstance")
                        .HasForeignKey("IxvoRia.Api.Models.Sequencing.SequenceInstance", "ProjectExecutionId")
                        .OnDelete(DeleteBehavior.SetNull);

                    // This is SetNull as well, so an instance outlives its sequence and keeps its
                    // stored definition snapshot.
                    b.HasOne("IxvoRia.Api.Models.Sequencing.Sequence", "Sequence")
                        .WithMany()
                        .HasForeignKey("SequenceId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("ProjectExecution");

                    b.Navigation("Sequence");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.SequenceItem", b =>
                {
                    // Items, links and variables are all deleted with their Sequence.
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

                    // Restrict on Variable: a variable bound by any item cannot be deleted on its
                    // own.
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

            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.SequenceRoleBinding", b =>
                {
                    // Restrict: a sequence that fills any role cannot be deleted until that role
                    // binding is removed or moved.
                    b.HasOne("IxvoRia.Api.Models.Sequencing.Sequence", "Sequence")
                        .WithMany()
                        .HasForeignKey("SequenceId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Sequence");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.SequenceStepRun", b =>
                {
                    // Step runs are deleted with their instance.
                    b.HasOne("IxvoRia.Api.Models.Sequencing.SequenceInstance", "Instance")
                        .WithMany("Steps")
                        .HasForeignKey("InstanceId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // This optional Cascade from the watcher run means a step run is removed by
                    // whichever of its two parents is deleted first. Both parents also cascade
                    // from the same instance.
                    b.HasOne("IxvoRia.Api.Models.Sequencing.SequenceWatcherRun", "WatcherRun")
                        .WithMany("Steps")
                        .HasForeignKey("WatcherRunId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("Instance");

                    b.Navigation("WatcherRun");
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

            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.SequenceWatcherRun", b =>
                {
                    // Watcher runs are deleted with their instance.
                    b.HasOne("IxvoRia.Api.Models.Sequencing.SequenceInstance", "Instance")
                        .WithMany("WatcherRuns")
                        .HasForeignKey("InstanceId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Instance");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Session", b =>
                {
                    // Optional Cascade: sessions with no SpaceObject are untouched, while deleting
                    // an object deletes its sessions and everything that cascades from them.
                    b.HasOne("IxvoRia.Api.Models.SpaceObject", "SpaceObject")
                        .WithMany("Sessions")
                        .HasForeignKey("SpaceObjectId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Restrict: a controller referenced by any session cannot be deleted, even
                    // though its telescopes are only detached through SetNull.
                    b.HasOne("IxvoRia.Api.Models.TelescopeController", "TelescopeController")
                        .WithMany()
                        .HasForeignKey("TelescopeControllerId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Restrict: a telescope with any session cannot be deleted.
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
                    // Cascade from the bias bucket: deleting a bucket removes every session
                    // assignment that chose it.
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
                    // SetNull: deleting the bias bucket keeps the stack's per-session row with no
                    // bucket chosen.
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
                    // Dark and flat links are optional and use SetNull, so losing a calibration
                    // bucket keeps the light entry.
                    b.HasOne("IxvoRia.Api.Models.PhotoBucket", "DarkBucket")
                        .WithMany()
                        .HasForeignKey("DarkBucketId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.HasOne("IxvoRia.Api.Models.PhotoBucket", "FlatBucket")
                        .WithMany()
                        .HasForeignKey("FlatBucketId")
                        .OnDelete(DeleteBehavior.SetNull);

                    // Restrict on the light bucket: the bucket cannot be deleted while it is any
                    // stack's light entry.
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
                    // Cascade from the photo side: deleting a photo removes its approval rows in
                    // every light entry.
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
                    // Stack shares are deleted with their stack.
                    b.HasOne("IxvoRia.Api.Models.Stack", "Stack")
                        .WithMany("Shares")
                        .HasForeignKey("StackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Stack");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Telescope", b =>
                {
                    // SetNull: deleting a controller detaches its telescopes instead of deleting
                    // them.
                    b.HasOne("IxvoRia.Api.Models.TelescopeController", "TelescopeController")
                        .WithMany("Telescopes")
                        .HasForeignKey("TelescopeControllerId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("TelescopeController");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.TelescopeCalibrationShare", b =>
                {
                    // Both ends cascade, so deleting either telescope removes the share.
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
                    // Restrict: a channel that any mapping points at cannot be deleted.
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
                    // Upload files are deleted with their batch.
                    b.HasOne("IxvoRia.Api.Models.UploadBatch", "UploadBatch")
                        .WithMany("Files")
                        .HasForeignKey("UploadBatchId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("UploadBatch");
                });

            // The third pass registers the collection and reference navigations on the principal
            // entities named in the relationships above. These add no columns. They let EF Core
            // load, for example, a project's requirements and collaborators along with it.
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

            // Metadata is the single reference from the one-to-one link, and Shares is the
            // collection of PhotoShare rows.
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

            // Of these five collections, only Targets and Assignments cascade on delete, while
            // Executions, FrameAssessments and Sessions restrict it.
            modelBuilder.Entity("IxvoRia.Api.Models.Projects.ImagingProject", b =>
                {
                    b.Navigation("Assignments");

                    b.Navigation("Executions");

                    b.Navigation("FrameAssessments");

                    b.Navigation("Sessions");

                    b.Navigation("Targets");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Projects.ProjectCaptureIntent", b =>
                {
                    b.Navigation("FrameAssessments");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Projects.ProjectChannelGoal", b =>
                {
                    b.Navigation("CaptureIntents");

                    b.Navigation("ExecutionGoals");

                    b.Navigation("FrameAssessments");
                });

            // SequenceInstance is a single reference from the one-to-one SetNull link; the other
            // three are collections.
            modelBuilder.Entity("IxvoRia.Api.Models.Projects.ProjectExecution", b =>
                {
                    b.Navigation("CaptureIntents");

                    b.Navigation("FrameAssessments");

                    b.Navigation("Goals");

                    b.Navigation("SequenceInstance");
                });

            // Of these six collections, Goals, Constraints and Panels cascade with the target,
            // while Executions, FrameAssessments and Sessions restrict its deletion.
            modelBuilder.Entity("IxvoRia.Api.Models.Projects.ProjectTarget", b =>
                {
                    b.Navigation("Constraints");

                    b.Navigation("Executions");

                    b.Navigation("FrameAssessments");

                    b.Navigation("Goals");

                    b.Navigation("Panels");

                    b.Navigation("Sessions");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Projects.ProjectTelescopeAssignment", b =>
                {
                    b.Navigation("Executions");
                });

            // Items, Links and Variables cascade with the sequence. Role bindings and procedures
            // have no collection here, even though they restrict its deletion.
            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.Sequence", b =>
                {
                    b.Navigation("Items");

                    b.Navigation("Links");

                    b.Navigation("Variables");
                });

            // Both collections cascade with the instance, and a step run can also be reached
            // through its watcher run's Steps.
            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.SequenceInstance", b =>
                {
                    b.Navigation("Steps");

                    b.Navigation("WatcherRuns");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.SequenceItem", b =>
                {
                    b.Navigation("Bindings");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.Sequencing.SequenceWatcherRun", b =>
                {
                    b.Navigation("Steps");
                });

            // BiasAssignments and PhotoBuckets both cascade with the session.
            modelBuilder.Entity("IxvoRia.Api.Models.Session", b =>
                {
                    b.Navigation("BiasAssignments");

                    b.Navigation("PhotoBuckets");
                });

            modelBuilder.Entity("IxvoRia.Api.Models.SpaceObject", b =>
                {
                    b.Navigation("Sessions");
                });

            // Every collection listed here cascades with the stack, and ProcessedPhotoRuns, which
            // have no collection here, cascade too.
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

            // Sessions is the only telescope collection registered here, and it restricts the
            // telescope's deletion.
            modelBuilder.Entity("IxvoRia.Api.Models.Telescope", b =>
                {
                    b.Navigation("Sessions");
                });

            // Telescopes on a controller are detached, not deleted, when the controller is
            // deleted.
            modelBuilder.Entity("IxvoRia.Api.Models.TelescopeController", b =>
                {
                    b.Navigation("Telescopes");
                });

            // The files of a batch are deleted with it.
            modelBuilder.Entity("IxvoRia.Api.Models.UploadBatch", b =>
                {
                    b.Navigation("Files");
                });
#pragma warning restore 612, 618
        }
    }
}
