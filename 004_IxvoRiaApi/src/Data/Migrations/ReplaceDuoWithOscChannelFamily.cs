/*
 * Reshapes the seeded colour-camera channels in the Channels table. Up rewrites the two existing
 * rows ending in 08 and 09 in place, then inserts thirteen more rows with sort orders 9 through
 * 21. Down deletes those thirteen rows by key and then writes the earlier code, description and
 * name back onto rows 08 and 09. Each seeded Id is a fixed Guid, and both directions address rows
 * only through that Id. After Up, the table matches the Channels seed data that the companion
 * model snapshot builds.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace IxvoRia.Api.Data.Migrations
{
    /// <inheritdoc />
    public partial class ReplaceDuoWithOscChannelFamily : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Updates only Code, Description and Name, so Id, SortOrder 7 and IsValid stay as they
            // were. Photo buckets, photos, filter mappings and application requirements point at
            // channels by Id, so any that already refer to this row keep that link under the new
            // "OSC_RGB" code.
            migrationBuilder.UpdateData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-000000000008"),
                columns: new[] { "Code", "Description", "Name" },
                values: new object[] { "OSC_RGB", "Ordinary one-shot-color imaging: no filter, or a broadband / light-pollution filter (UV-IR cut, L-Pro, CLS). The colour filter array on the sensor captures the full RGB image in every exposure. This is where an OSC frame lands when its filter isn't mapped to anything more specific.", "OSC · RGB" });

            // This row keeps its Id and SortOrder 8 but changes its code from "DUO" to
            // "OSC_HA_OIII". Everything already assigned to the old dual-band channel therefore
            // moves to the Ha + OIII channel with no change to the referencing rows.
            migrationBuilder.UpdateData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-000000000009"),
                columns: new[] { "Code", "Description", "Name" },
                values: new object[] { "OSC_HA_OIII", "Dual-narrowband filter on a colour camera, passing hydrogen-alpha (656.3 nm) and oxygen-III (500.7/495.9 nm) — by far the most common dual-band: Optolong L-eXtreme and L-Ultimate, IDAS NBZ, Antlia ALP-T, Askar Colour Magic D1, SVBony SV220. Frames stay Bayer-matrix CFA and stack to a single debayered colour master. Ha lands in the red sub-pixels and OIII in green/blue, which is what makes the HOO remap possible.", "OSC · Ha + OIII" });

            // Each new Id continues the hexadecimal sequence, and each SortOrder is one less than
            // the Id's last hex byte. For example, 0x0a = 10 gives 9, and 0x16 = 22 gives 21, so
            // the new rows sort straight after row 09 (order 8). FilterName is null on every row,
            // and its unique index is filtered to non-null values, so the thirteen nulls do not
            // clash. The unique filtered index on Code does apply here, so each inserted code must
            // differ from every other row's code, including "OSC_RGB" and "OSC_HA_OIII".
            migrationBuilder.InsertData(
                table: "Channels",
                columns: new[] { "Id", "Code", "Description", "FilterName", "IsValid", "Name", "SortOrder" },
                values: new object[,]
                {
                    { new Guid("a1b2c3d4-0000-4000-8000-00000000000a"), "OSC_HA", "Single hydrogen-alpha narrowband filter (656.3 nm) on a colour camera. Only the red sub-pixels see meaningful signal. Frames stay Bayer-matrix CFA and stack to a single debayered colour master.", null, true, "OSC · Ha", 9 },
                    { new Guid("a1b2c3d4-0000-4000-8000-00000000000b"), "OSC_OIII", "Single oxygen-III narrowband filter (500.7/495.9 nm) on a colour camera. Signal falls in the green and blue sub-pixels. Frames stay Bayer-matrix CFA and stack to a single debayered colour master.", null, true, "OSC · OIII", 10 },
                    { new Guid("a1b2c3d4-0000-4000-8000-00000000000c"), "OSC_SII", "Single sulfur-II narrowband filter (671.6/673.1 nm) on a colour camera. Signal falls in the red sub-pixels, close to Ha. Frames stay Bayer-matrix CFA and stack to a single debayered colour master.", null, true, "OSC · SII", 11 },
                    { new Guid("a1b2c3d4-0000-4000-8000-00000000000d"), "OSC_HB", "Single hydrogen-beta narrowband filter (486.1 nm) on a colour camera. Signal falls in the blue sub-pixels. Frames stay Bayer-matrix CFA and stack to a single debayered colour master.", null, true, "OSC · Hb", 12 },
                    { new Guid("a1b2c3d4-0000-4000-8000-00000000000e"), "OSC_SII_OIII", "Dual-narrowband filter passing sulfur-II (671.6 nm) and oxygen-III (500.7 nm) on a colour camera — the red/blue pairing used as the second half of a two-filter SHO set (e.g. Askar Colour Magic D2 pairs with a Ha+OIII filter). Frames stay Bayer-matrix CFA and stack to a single debayered colour master.", null, true, "OSC · SII + OIII", 13 },
                    { new Guid("a1b2c3d4-0000-4000-8000-00000000000f"), "OSC_HA_HB", "Dual-narrowband filter passing both hydrogen lines, Ha (656.3 nm) and Hb (486.1 nm), on a colour camera. Frames stay Bayer-matrix CFA and stack to a single debayered colour master.", null, true, "OSC · Ha + Hb", 14 },
                    { new Guid("a1b2c3d4-0000-4000-8000-000000000010"), "OSC_SII_HB", "Dual-narrowband filter passing sulfur-II (671.6 nm) and hydrogen-beta (486.1 nm) on a colour camera. Frames stay Bayer-matrix CFA and stack to a single debayered colour master.", null, true, "OSC · SII + Hb", 15 },
                    { new Guid("a1b2c3d4-0000-4000-8000-000000000011"), "OSC_HA_SII", "Dual-narrowband filter passing hydrogen-alpha (656.3 nm) and sulfur-II (671.6 nm) on a colour camera. Both lines fall in the red sub-pixels and cannot be separated by debayering alone. Frames stay Bayer-matrix CFA and stack to a single debayered colour master.", null, true, "OSC · Ha + SII", 16 },
                    { new Guid("a1b2c3d4-0000-4000-8000-000000000012"), "OSC_OIII_HB", "Dual-narrowband filter passing oxygen-III (500.7 nm) and hydrogen-beta (486.1 nm) on a colour camera — two closely spaced blue-green lines. Frames stay Bayer-matrix CFA and stack to a single debayered colour master.", null, true, "OSC · OIII + Hb", 17 },
                    { new Guid("a1b2c3d4-0000-4000-8000-000000000013"), "OSC_HA_OIII_SII", "Tri-band filter passing the three classic SHO lines — Ha (656.3 nm), OIII (500.7 nm) and SII (671.6 nm) — on a colour camera. Frames stay Bayer-matrix CFA and stack to a single debayered colour master. Ha and SII share the red sub-pixels, so a true SHO separation is not possible from one frame; an HOO remap is.", null, true, "OSC · Ha + OIII + SII", 18 },
                    { new Guid("a1b2c3d4-0000-4000-8000-000000000014"), "OSC_HA_OIII_HB", "Tri-band filter passing Ha (656.3 nm), OIII (500.7 nm) and Hb (486.1 nm) on a colour camera — the Optolong L-eNhance and Radian Triad class. Frames stay Bayer-matrix CFA and stack to a single debayered colour master.", null, true, "OSC · Ha + OIII + Hb", 19 },
                    { new Guid("a1b2c3d4-0000-4000-8000-000000000015"), "OSC_HA_OIII_SII_HB", "Quad-band filter passing Ha (656.3 nm), OIII (500.7 nm), SII (671.6 nm) and Hb (486.1 nm) on a colour camera — the Optolong L-Quad Enhance and Radian Triad Ultra class. Frames stay Bayer-matrix CFA and stack to a single debayered colour master.", null, true, "OSC · Ha + OIII + SII + Hb", 20 },
                    { new Guid("a1b2c3d4-0000-4000-8000-000000000016"), "OSC_MULTIBAND_OTHER", "Catch-all for a multiband filter on a colour camera whose passbands aren't one of the listed combinations. Frames stay Bayer-matrix CFA and stack to a single debayered colour master. Use it so the frames still bucket apart from ordinary RGB captures; the OSC palettes treat it as dual-band-capable.", null, true, "OSC · other multiband", 21 }
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The model declares Restrict deletes on every foreign key that points at a channel.
            // So, with foreign keys enforced, deleting any of these inserted rows fails if a photo
            // bucket, photo, filter mapping or application requirement still refers to it.
            migrationBuilder.DeleteData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-00000000000a"));

            migrationBuilder.DeleteData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-00000000000b"));

            migrationBuilder.DeleteData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-00000000000c"));

            migrationBuilder.DeleteData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-00000000000d"));

            migrationBuilder.DeleteData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-00000000000e"));

            migrationBuilder.DeleteData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-00000000000f"));

            // The rows are removed one key at a time in the same order they were inserted. A
            // failure on one row leaves the rows before it already deleted unless the run is
            // rolled back as a whole.
            migrationBuilder.DeleteData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-000000000010"));

            migrationBuilder.DeleteData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-000000000011"));

            migrationBuilder.DeleteData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-000000000012"));

            migrationBuilder.DeleteData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-000000000013"));

            migrationBuilder.DeleteData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-000000000014"));

            migrationBuilder.DeleteData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-000000000015"));

            // Last of the thirteen deletes, for the catch-all multiband row with sort order 21.
            // Only rows 08 and 09, plus the channels seeded before them, remain after this.
            migrationBuilder.DeleteData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-000000000016"));

            // Writes the earlier values back onto row 08 and restores the "OSC" code. Nothing else
            // in this Up or Down uses that code, so the unique Code index is not hit. References
            // to the row survive because its Id never changes.
            migrationBuilder.UpdateData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-000000000008"),
                columns: new[] { "Code", "Description", "Name" },
                values: new object[] { "OSC", "Color CMOS sensor with a Bayer-matrix colour filter array bonded to the pixels — every exposure captures the full RGB image at once. Higher per-pixel noise and a fixed colour balance are the trade-off for not having to swap filters between the red, green, and blue sub-frames.", "One-Shot Color" });

            // Restores the "DUO" code and the dual-band name on row 09. Frames that were filed
            // under the Ha + OIII channel while the migration was applied stay attached to this
            // row, because the link is by Id and not by code.
            migrationBuilder.UpdateData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-000000000009"),
                columns: new[] { "Code", "Description", "Name" },
                values: new object[] { "DUO", "Dual-narrowband filter for one-shot-color cameras (e.g. Optolong L-eXtreme/L-Ultimate/L-eNhance, Antlia ALP-T, IDAS NBZ). Passes the Ha and OIII emission lines simultaneously; the frames are Bayer-matrix CFA like plain OSC, but carry emission-line signal that enables an HOO remap from the color stack. Map the filter's name to this channel so dual-band frames bucket separately from unfiltered OSC frames.", "Dual-Band (Ha+OIII)" });
        }
    }
}
