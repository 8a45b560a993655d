/*
 * Rewrites the Description column of ten rows in the Channels table so that the text says how each
 * colour-camera channel is stacked. Up appends a sentence to the broadband channel saying its
 * frames stay Bayer-matrix CFA and stack to one debayered colour master. For the nine narrowband
 * and multi-band channels, Up says the frames are instead split into half-resolution mono band
 * images. Down writes back, by the same Id keys, the wording Up replaced. Only text changes; no
 * schema, key or other column is touched.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    /// <inheritdoc />
    public partial class OscChannelExtractionDescriptions : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // UpdateData overwrites the whole Description of the row whose Id matches, so each
            // call carries the complete new text rather than just the added sentence. For this
            // broadband channel the new value is the old one with the CFA-and-debayered-master
            // sentence appended, and it is the only row in Up that keeps that sentence.
            migrationBuilder.UpdateData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-000000000008"),
                column: "Description",
                value: "Ordinary one-shot-color imaging: no filter, or a broadband / light-pollution filter (UV-IR cut, L-Pro, CLS). The colour filter array on the sensor captures the full RGB image in every exposure. This is where an OSC frame lands when its filter isn't mapped to anything more specific. Frames stay Bayer-matrix CFA and stack to a single debayered colour master.");

            // For this Ha plus OIII channel the debayered-master sentence is replaced by the
            // mono-band split text. The closing sentence about Ha landing in red and OIII in
            // green/blue sub-pixels is kept and now follows the split text.
            migrationBuilder.UpdateData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-000000000009"),
                column: "Description",
                value: "Dual-narrowband filter on a colour camera, passing hydrogen-alpha (656.3 nm) and oxygen-III (500.7/495.9 nm) — by far the most common dual-band: Optolong L-eXtreme and L-Ultimate, IDAS NBZ, Antlia ALP-T, Askar Colour Magic D1, SVBony SV220. Stacking does NOT debayer these frames: the Bayer sub-pixels are split into half-resolution mono band image(s), which stack as ordinary mono channels and feed the normal palettes. No demosaic interpolation smears one line into another. Ha lands in the red sub-pixels and OIII in green/blue, which is what makes the HOO remap possible.");

            // From here on each value is built the same way: the row's own band sentences, then a
            // shared paragraph. That paragraph, from "Stacking does NOT debayer" to "smears one
            // line into another", appears word for word in all nine narrowband rows. Changing its
            // wording means editing all nine strings.
            migrationBuilder.UpdateData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-00000000000a"),
                column: "Description",
                value: "Single hydrogen-alpha narrowband filter (656.3 nm) on a colour camera. Only the red sub-pixels see meaningful signal. Stacking does NOT debayer these frames: the Bayer sub-pixels are split into half-resolution mono band image(s), which stack as ordinary mono channels and feed the normal palettes. No demosaic interpolation smears one line into another.");

            // The band sentence about signal in the green and blue sub-pixels is carried over
            // unchanged from the old value. Only the trailing stacking text differs, so editing
            // this row means copying both parts exactly.
            migrationBuilder.UpdateData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-00000000000b"),
                column: "Description",
                value: "Single oxygen-III narrowband filter (500.7/495.9 nm) on a colour camera. Signal falls in the green and blue sub-pixels. Stacking does NOT debayer these frames: the Bayer sub-pixels are split into half-resolution mono band image(s), which stack as ordinary mono channels and feed the normal palettes. No demosaic interpolation smears one line into another.");

            // Only the ten Ids listed in Up are updated. Any other row in Channels keeps whatever
            // Description it already had.
            migrationBuilder.UpdateData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-00000000000c"),
                column: "Description",
                value: "Single sulfur-II narrowband filter (671.6/673.1 nm) on a colour camera. Signal falls in the red sub-pixels, close to Ha. Stacking does NOT debayer these frames: the Bayer sub-pixels are split into half-resolution mono band image(s), which stack as ordinary mono channels and feed the normal palettes. No demosaic interpolation smears one line into another.");

            // The parenthesised pairing example is kept verbatim. As in every dual-band row, only
            // the trailing stacking text is swapped.
            migrationBuilder.UpdateData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-00000000000e"),
                column: "Description",
                value: "Dual-narrowband filter passing sulfur-II (671.6 nm) and oxygen-III (500.7 nm) on a colour camera — the red/blue pairing used as the second half of a two-filter SHO set (e.g. Askar Colour Magic D2 pairs with a Ha+OIII filter). Stacking does NOT debayer these frames: the Bayer sub-pixels are split into half-resolution mono band image(s), which stack as ordinary mono channels and feed the normal palettes. No demosaic interpolation smears one line into another.");

            // The two wavelengths and the band sentence stay as they were. The shared split
            // paragraph replaces the single debayer sentence.
            migrationBuilder.UpdateData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-00000000000f"),
                column: "Description",
                value: "Dual-narrowband filter passing both hydrogen lines, Ha (656.3 nm) and Hb (486.1 nm), on a colour camera. Stacking does NOT debayer these frames: the Bayer sub-pixels are split into half-resolution mono band image(s), which stack as ordinary mono channels and feed the normal palettes. No demosaic interpolation smears one line into another.");

            // Same pattern as the neighbouring dual-band rows: the band sentence is unchanged and
            // the shared split paragraph is appended.
            migrationBuilder.UpdateData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-000000000010"),
                column: "Description",
                value: "Dual-narrowband filter passing sulfur-II (671.6 nm) and hydrogen-beta (486.1 nm) on a colour camera. Stacking does NOT debayer these frames: the Bayer sub-pixels are split into half-resolution mono band image(s), which stack as ordinary mono channels and feed the normal palettes. No demosaic interpolation smears one line into another.");

            // The description of the two closely spaced blue-green lines is kept, followed by the
            // shared split paragraph.
            migrationBuilder.UpdateData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-000000000012"),
                column: "Description",
                value: "Dual-narrowband filter passing oxygen-III (500.7 nm) and hydrogen-beta (486.1 nm) on a colour camera — two closely spaced blue-green lines. Stacking does NOT debayer these frames: the Bayer sub-pixels are split into half-resolution mono band image(s), which stack as ordinary mono channels and feed the normal palettes. No demosaic interpolation smears one line into another.");

            // This is the last Up update and the only tri-band row. Its band sentence, including
            // the filter-class note, is retained before the shared split paragraph.
            migrationBuilder.UpdateData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-000000000014"),
                column: "Description",
                value: "Tri-band filter passing Ha (656.3 nm), OIII (500.7 nm) and Hb (486.1 nm) on a colour camera — the Optolong L-eNhance and Radian Triad class. Stacking does NOT debayer these frames: the Bayer sub-pixels are split into half-resolution mono band image(s), which stack as ordinary mono channels and feed the normal palettes. No demosaic interpolation smears one line into another.");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down targets the same ten Ids, in the same order as Up, and also writes full
            // strings. For the broadband row it writes the Up text minus its final sentence, so
            // after rollback this channel has no stacking sentence at all.
            migrationBuilder.UpdateData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-000000000008"),
                column: "Description",
                value: "Ordinary one-shot-color imaging: no filter, or a broadband / light-pollution filter (UV-IR cut, L-Pro, CLS). The colour filter array on the sensor captures the full RGB image in every exposure. This is where an OSC frame lands when its filter isn't mapped to anything more specific.");

            // On rollback the debayer sentence goes in the same place that Up gives the split
            // text: between the filter list and the HOO sentence. The HOO sentence stays last, as
            // it does in Up.
            migrationBuilder.UpdateData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-000000000009"),
                column: "Description",
                value: "Dual-narrowband filter on a colour camera, passing hydrogen-alpha (656.3 nm) and oxygen-III (500.7/495.9 nm) — by far the most common dual-band: Optolong L-eXtreme and L-Ultimate, IDAS NBZ, Antlia ALP-T, Askar Colour Magic D1, SVBony SV220. Frames stay Bayer-matrix CFA and stack to a single debayered colour master. Ha lands in the red sub-pixels and OIII in green/blue, which is what makes the HOO remap possible.");

            // Each narrowband value in Down is the row's band sentences followed by "Frames stay
            // Bayer-matrix CFA and stack to a single debayered colour master." For example, this
            // Ha row is its two band sentences plus that one sentence, where Up had the same two
            // sentences plus the shared split paragraph.
            migrationBuilder.UpdateData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-00000000000a"),
                column: "Description",
                value: "Single hydrogen-alpha narrowband filter (656.3 nm) on a colour camera. Only the red sub-pixels see meaningful signal. Frames stay Bayer-matrix CFA and stack to a single debayered colour master.");

            // This row's band sentences are identical to the Up value, so only the trailing
            // sentence differs between the two directions.
            migrationBuilder.UpdateData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-00000000000b"),
                column: "Description",
                value: "Single oxygen-III narrowband filter (500.7/495.9 nm) on a colour camera. Signal falls in the green and blue sub-pixels. Frames stay Bayer-matrix CFA and stack to a single debayered colour master.");

            // The sulfur-II band text, including the note that it sits close to Ha, is unchanged.
            // Only the debayer sentence comes back.
            migrationBuilder.UpdateData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-00000000000c"),
                column: "Description",
                value: "Single sulfur-II narrowband filter (671.6/673.1 nm) on a colour camera. Signal falls in the red sub-pixels, close to Ha. Frames stay Bayer-matrix CFA and stack to a single debayered colour master.");

            // The pairing example in parentheses is restored with the rest of the band sentence.
            // The single debayer sentence takes the place of the split paragraph.
            migrationBuilder.UpdateData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-00000000000e"),
                column: "Description",
                value: "Dual-narrowband filter passing sulfur-II (671.6 nm) and oxygen-III (500.7 nm) on a colour camera — the red/blue pairing used as the second half of a two-filter SHO set (e.g. Askar Colour Magic D2 pairs with a Ha+OIII filter). Frames stay Bayer-matrix CFA and stack to a single debayered colour master.");

            // This row reverts to its two-sentence form: the band sentence and the debayer
            // sentence.
            migrationBuilder.UpdateData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-00000000000f"),
                column: "Description",
                value: "Dual-narrowband filter passing both hydrogen lines, Ha (656.3 nm) and Hb (486.1 nm), on a colour camera. Frames stay Bayer-matrix CFA and stack to a single debayered colour master.");

            // This row reverts in the same two-sentence form as the Ha plus Hb row above.
            migrationBuilder.UpdateData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-000000000010"),
                column: "Description",
                value: "Dual-narrowband filter passing sulfur-II (671.6 nm) and hydrogen-beta (486.1 nm) on a colour camera. Frames stay Bayer-matrix CFA and stack to a single debayered colour master.");

            // The note about the two closely spaced blue-green lines stays. Only the stacking
            // sentence is reverted.
            migrationBuilder.UpdateData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-000000000012"),
                column: "Description",
                value: "Dual-narrowband filter passing oxygen-III (500.7 nm) and hydrogen-beta (486.1 nm) on a colour camera — two closely spaced blue-green lines. Frames stay Bayer-matrix CFA and stack to a single debayered colour master.");

            // This is the final Down update. The tri-band row gets back its band sentence with the
            // single debayer sentence appended, mirroring the last Up call by the same Id.
            migrationBuilder.UpdateData(
                table: "Channels",
                keyColumn: "Id",
                keyValue: new Guid("a1b2c3d4-0000-4000-8000-000000000014"),
                column: "Description",
                value: "Tri-band filter passing Ha (656.3 nm), OIII (500.7 nm) and Hb (486.1 nm) on a colour camera — the Optolong L-eNhance and Radian Triad class. Frames stay Bayer-matrix CFA and stack to a single debayered colour master.");
        }
    }
}
