/*
 * Moves each non-manual telescope's connection and hardware settings into a new
 * TelescopeControllers table, then links telescopes and sessions to those controllers. Up creates
 * the table with a temporary SourceTelescopeId column and copies one controller row per non-manual
 * telescope. It uses that column to point each telescope at its controller, then copies each
 * telescope's link onto its sessions. Only after both links are written does it drop the temporary
 * column and the old telescope columns and add the indexes and foreign keys. Down re-adds the old
 * columns, fills them from the linked controller or from fixed fallbacks, then removes the
 * controller table and the new columns.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    /// <inheritdoc />
    public partial class SplitTelescopeController : Migration
    {
        // SQLite has no native UUID generator, so the data-copy SQL synthesises a
        // version-4, variant-1 UUID string per row via randomblob.
        private const string NewGuidSql =
            "upper(hex(randomblob(4))) || '-' || " +
            "upper(hex(randomblob(2))) || '-4' || " +
            "substr(upper(hex(randomblob(2))),2) || '-' || " +
            "substr('89AB', abs(random()) % 4 + 1, 1) || " +
            "substr(upper(hex(randomblob(2))),2) || '-' || " +
            "upper(hex(randomblob(6)))";

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SourceTelescopeId is nullable and exists only while Up runs. It records which
            // telescope each controller row was copied from so the Telescopes update below can
            // find it. The table starts with only a primary key, so the copy runs before any index
            // or foreign key exists.
            migrationBuilder.CreateTable(
                name: "TelescopeControllers",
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
                    CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                    RemoteAccessEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    JsonRpcEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    JsonRpcPort = table.Column<int>(type: "INTEGER", nullable: false),
                    SourceTelescopeId = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Id has no database-side default, so the copy below must supply it, which it
                    // does with NewGuidSql.
                    table.PrimaryKey("PK_TelescopeControllers", x => x.Id);
                });

            // Copies one controller per telescope with IsManual = 0. NewGuidSql is evaluated once
            // per selected row, so each controller gets its own random id. The source telescope's
            // Id is kept in SourceTelescopeId. ShareName goes through COALESCE because the new
            // column is NOT NULL, so a telescope with a NULL ShareName yields a controller with an
            // empty string. Manual telescopes get no controller.
            migrationBuilder.Sql(
                "INSERT INTO \"TelescopeControllers\" " +
                "(\"Id\", \"Name\", \"Alias\", \"Type\", \"Hostname\", \"IpAddress\", \"MacAddress\", " +
                "\"IsOnline\", \"LastSeenAt\", \"ShareName\", \"CreatedAt\", \"RemoteAccessEnabled\", " +
                "\"JsonRpcEnabled\", \"JsonRpcPort\", \"SourceTelescopeId\") " +
                "SELECT " +
                NewGuidSql + ", " +
                "\"Name\", \"Alias\", \"Type\", \"Hostname\", \"IpAddress\", \"MacAddress\", " +
                "\"IsOnline\", \"LastSeenAt\", COALESCE(\"ShareName\", ''), \"CreatedAt\", " +
                "\"RemoteAccessEnabled\", \"JsonRpcEnabled\", \"JsonRpcPort\", \"Id\" " +
                "FROM \"Telescopes\" WHERE \"IsManual\" = 0;",
                suppressTransaction: false);

            // The new descriptive columns are nullable, so existing telescopes simply hold NULL
            // and no default value is needed.
            migrationBuilder.AddColumn<int>(
                name: "FocalLength",
                table: "Telescopes",
                type: "INTEGER",
                nullable: true);

            // Nullable like FocalLength; the 200-character limit matches the model's CameraModel
            // property.
            migrationBuilder.AddColumn<string>(
                name: "CameraModel",
                table: "Telescopes",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            // Added as nullable so that manual telescopes, which got no controller, can keep NULL
            // here. The SetNull foreign key added at the end also needs this column to accept
            // NULL.
            migrationBuilder.AddColumn<Guid>(
                name: "TelescopeControllerId",
                table: "Telescopes",
                type: "TEXT",
                nullable: true);

            // A correlated subquery finds, for each non-manual telescope, the controller whose
            // SourceTelescopeId equals that telescope's Id. The table was created empty just above
            // and then given one row per non-manual telescope, so exactly one row matches. Manual
            // telescopes are skipped by the WHERE and keep NULL.
            migrationBuilder.Sql(
                "UPDATE \"Telescopes\" SET \"TelescopeControllerId\" = (" +
                "SELECT tc.\"Id\" FROM \"TelescopeControllers\" tc WHERE tc.\"SourceTelescopeId\" = \"Telescopes\".\"Id\") " +
                "WHERE \"IsManual\" = 0;",
                suppressTransaction: false);

            // Sessions get their own nullable controller link, filled from their telescope rather
            // than from the controller table.
            migrationBuilder.AddColumn<Guid>(
                name: "TelescopeControllerId",
                table: "Sessions",
                type: "TEXT",
                nullable: true);

            // There is no WHERE clause, so every session takes its telescope's
            // TelescopeControllerId, which means this must run after the Telescopes update. A
            // session of a manual telescope, or one whose TelescopeId matches no telescope, ends
            // up NULL because the subquery yields NULL.
            migrationBuilder.Sql(
                "UPDATE \"Sessions\" SET \"TelescopeControllerId\" = (" +
                "SELECT t.\"TelescopeControllerId\" FROM \"Telescopes\" t WHERE t.\"Id\" = \"Sessions\".\"TelescopeId\");",
                suppressTransaction: false);

            // The temporary link is dropped only now because the Telescopes update above matches
            // on it.
            migrationBuilder.DropColumn(name: "SourceTelescopeId", table: "TelescopeControllers");
            // The hostname index goes before the Hostname column it covers. Hostname uniqueness is
            // set up again on TelescopeControllers further down.
            migrationBuilder.DropIndex(name: "IX_Telescopes_Hostname", table: "Telescopes");
            // These drops remove settings now held by TelescopeControllers. Values held by manual
            // telescopes in these columns were never copied and are discarded here.
            migrationBuilder.DropColumn(name: "Hostname", table: "Telescopes");
            migrationBuilder.DropColumn(name: "IpAddress", table: "Telescopes");
            migrationBuilder.DropColumn(name: "MacAddress", table: "Telescopes");
            migrationBuilder.DropColumn(name: "IsOnline", table: "Telescopes");
            migrationBuilder.DropColumn(name: "LastSeenAt", table: "Telescopes");
            migrationBuilder.DropColumn(name: "ShareName", table: "Telescopes");
            migrationBuilder.DropColumn(name: "Type", table: "Telescopes");
            // IsManual is not copied anywhere. From here on, a telescope without a controller is
            // one with a NULL TelescopeControllerId, which is also how Down rebuilds the flag.
            migrationBuilder.DropColumn(name: "IsManual", table: "Telescopes");
            migrationBuilder.DropColumn(name: "RemoteAccessEnabled", table: "Telescopes");
            migrationBuilder.DropColumn(name: "JsonRpcEnabled", table: "Telescopes");
            migrationBuilder.DropColumn(name: "JsonRpcPort", table: "Telescopes");

            // Indexes on the new link columns are created only after the data is in place.
            migrationBuilder.CreateIndex(
                name: "IX_Telescopes_TelescopeControllerId",
                table: "Telescopes",
                column: "TelescopeControllerId");

            migrationBuilder.CreateIndex(
                name: "IX_Sessions_TelescopeControllerId",
                table: "Sessions",
                column: "TelescopeControllerId");

            // A unique index on the controllers' hostnames. If the copied rows held the same
            // non-null hostname twice, this step would fail, while SQLite allows any number of
            // NULL hostnames.
            migrationBuilder.CreateIndex(
                name: "IX_TelescopeControllers_Hostname",
                table: "TelescopeControllers",
                column: "Hostname",
                unique: true);

            // Restrict means a controller cannot be deleted while any session still references it,
            // unlike the telescope link below.
            migrationBuilder.AddForeignKey(
                name: "FK_Sessions_TelescopeControllers_TelescopeControllerId",
                table: "Sessions",
                column: "TelescopeControllerId",
                principalTable: "TelescopeControllers",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // With SetNull, deleting a controller clears its telescopes' TelescopeControllerId
            // instead of deleting them, which leaves them looking like manual telescopes.
            migrationBuilder.AddForeignKey(
                name: "FK_Telescopes_TelescopeControllers_TelescopeControllerId",
                table: "Telescopes",
                column: "TelescopeControllerId",
                principalTable: "TelescopeControllers",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Re-add the old columns on Telescopes.
            migrationBuilder.AddColumn<string>(
                name: "Hostname",
                table: "Telescopes",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            // Nullable like Hostname; a telescope without a controller gets NULL from the update
            // below.
            migrationBuilder.AddColumn<string>(
                name: "IpAddress",
                table: "Telescopes",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "MacAddress",
                table: "Telescopes",
                type: "TEXT",
                maxLength: 20,
                nullable: true);

            // Non-nullable columns need a default so existing rows can be filled when the column
            // is added. The update below overwrites these values, and its COALESCE fallbacks equal
            // these defaults, so a telescope without a controller ends with the same values either
            // way.
            migrationBuilder.AddColumn<bool>(
                name: "IsOnline",
                table: "Telescopes",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "LastSeenAt",
                table: "Telescopes",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ShareName",
                table: "Telescopes",
                type: "TEXT",
                nullable: false,
                defaultValue: "EMMC Images");

            migrationBuilder.AddColumn<string>(
                name: "Type",
                table: "Telescopes",
                type: "TEXT",
                maxLength: 50,
                nullable: false,
                defaultValue: "AsiAir");

            // Every row starts as false, then the update sets 1 where TelescopeControllerId is
            // NULL and 0 otherwise. For example, a telescope that SetNull detached from a deleted
            // controller comes back as manual.
            migrationBuilder.AddColumn<bool>(
                name: "IsManual",
                table: "Telescopes",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "RemoteAccessEnabled",
                table: "Telescopes",
                type: "INTEGER",
                nullable: false,
                defaultValue: true);

            migrationBuilder.AddColumn<bool>(
                name: "JsonRpcEnabled",
                table: "Telescopes",
                type: "INTEGER",
                nullable: false,
                defaultValue: true);

            migrationBuilder.AddColumn<int>(
                name: "JsonRpcPort",
                table: "Telescopes",
                type: "INTEGER",
                nullable: false,
                defaultValue: 4400);

            // Pull hardware config back from the controller row.
            migrationBuilder.Sql(
                "UPDATE \"Telescopes\" SET " +
                "\"Hostname\" = (SELECT tc.\"Hostname\" FROM \"TelescopeControllers\" tc WHERE tc.\"Id\" = \"Telescopes\".\"TelescopeControllerId\"), " +
                "\"IpAddress\" = (SELECT tc.\"IpAddress\" FROM \"TelescopeControllers\" tc WHERE tc.\"Id\" = \"Telescopes\".\"TelescopeControllerId\"), " +
                "\"MacAddress\" = (SELECT tc.\"MacAddress\" FROM \"TelescopeControllers\" tc WHERE tc.\"Id\" = \"Telescopes\".\"TelescopeControllerId\"), " +
                "\"IsOnline\" = COALESCE((SELECT tc.\"IsOnline\" FROM \"TelescopeControllers\" tc WHERE tc.\"Id\" = \"Telescopes\".\"TelescopeControllerId\"), 0), " +
                "\"LastSeenAt\" = (SELECT tc.\"LastSeenAt\" FROM \"TelescopeControllers\" tc WHERE tc.\"Id\" = \"Telescopes\".\"TelescopeControllerId\"), " +
                "\"ShareName\" = COALESCE((SELECT tc.\"ShareName\" FROM \"TelescopeControllers\" tc WHERE tc.\"Id\" = \"Telescopes\".\"TelescopeControllerId\"), 'EMMC Images'), " +
                "\"Type\" = COALESCE((SELECT tc.\"Type\" FROM \"TelescopeControllers\" tc WHERE tc.\"Id\" = \"Telescopes\".\"TelescopeControllerId\"), 'AsiAir'), " +
                "\"IsManual\" = CASE WHEN \"TelescopeControllerId\" IS NULL THEN 1 ELSE 0 END, " +
                "\"RemoteAccessEnabled\" = COALESCE((SELECT tc.\"RemoteAccessEnabled\" FROM \"TelescopeControllers\" tc WHERE tc.\"Id\" = \"Telescopes\".\"TelescopeControllerId\"), 1), " +
                "\"JsonRpcEnabled\" = COALESCE((SELECT tc.\"JsonRpcEnabled\" FROM \"TelescopeControllers\" tc WHERE tc.\"Id\" = \"Telescopes\".\"TelescopeControllerId\"), 1), " +
                "\"JsonRpcPort\" = COALESCE((SELECT tc.\"JsonRpcPort\" FROM \"TelescopeControllers\" tc WHERE tc.\"Id\" = \"Telescopes\".\"TelescopeControllerId\"), 4400);",
                suppressTransaction: false);

            // The update above must run while TelescopeControllers and the link columns still
            // exist. After it, the foreign keys are dropped first, then the indexes, before the
            // table and columns they depend on.
            migrationBuilder.DropForeignKey(
                name: "FK_Sessions_TelescopeControllers_TelescopeControllerId",
                table: "Sessions");

            migrationBuilder.DropForeignKey(
                name: "FK_Telescopes_TelescopeControllers_TelescopeControllerId",
                table: "Telescopes");

            migrationBuilder.DropIndex(
                name: "IX_Telescopes_TelescopeControllerId",
                table: "Telescopes");

            migrationBuilder.DropIndex(
                name: "IX_Sessions_TelescopeControllerId",
                table: "Sessions");

            // Only controllers that a telescope points to had their settings copied back, so any
            // other controller rows leave no trace after this drop.
            migrationBuilder.DropTable(
                name: "TelescopeControllers");

            // FocalLength and CameraModel have no older column to move into, so their values are
            // discarded.
            migrationBuilder.DropColumn(
                name: "FocalLength",
                table: "Telescopes");

            migrationBuilder.DropColumn(
                name: "CameraModel",
                table: "Telescopes");

            // This link was already used by the update above, which is why it is removed only now.
            migrationBuilder.DropColumn(
                name: "TelescopeControllerId",
                table: "Telescopes");

            migrationBuilder.DropColumn(
                name: "TelescopeControllerId",
                table: "Sessions");

            // Recreated last, after Hostname has been refilled. Telescopes without a controller
            // hold NULL here, and SQLite's unique index permits many NULLs.
            migrationBuilder.CreateIndex(
                name: "IX_Telescopes_Hostname",
                table: "Telescopes",
                column: "Hostname",
                unique: true);
        }
    }
}
