using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxvoRia.Api.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(IxvoRiaDbContext))]
    [Migration("20260803090459_AddSequenceDefinition")]
    public partial class AddSequenceDefinition : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Sequences is the root of the graph. Items, links and variables all reference it with
            // a cascade, so deleting a sequence removes them, and bindings go with their items.
            migrationBuilder.CreateTable(
                name: "Sequences",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CanvasJson = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    SchemaVersion = table.Column<int>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Sequences", x => x.Id);
                });


            // IsBreakpoint is stored as INTEGER (0 or 1) because SQLite has no boolean type.
            // RetryCount and RetryDelaySeconds carry no check constraint, so the database accepts
            // negative values.
            migrationBuilder.CreateTable(
                name: "SequenceItems",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SequenceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ActionTypeId = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    CanvasX = table.Column<double>(type: "REAL", nullable: false),
                    CanvasY = table.Column<double>(type: "REAL", nullable: false),
                    ConfigJson = table.Column<string>(type: "TEXT", nullable: true),
                    DisplayName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    IsBreakpoint = table.Column<bool>(type: "INTEGER", nullable: false),
                    OnError = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    RetryCount = table.Column<int>(type: "INTEGER", nullable: false),
                    RetryDelaySeconds = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SequenceItems", x => x.Id);
                    table.ForeignKey(
                        name: "FK_SequenceItems_Sequences_SequenceId",
                        column: x => x.SequenceId,
                        principalTable: "Sequences",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });


            // FromItemId and ToItemId have no foreign key to SequenceItems. The database neither
            // checks them nor removes a link when its item is deleted, only when the sequence is.
            // Ports default to "Out" and "In".
            migrationBuilder.CreateTable(
                name: "SequenceLinks",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SequenceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    FromItemId = table.Column<Guid>(type: "TEXT", nullable: false),
                    FromPort = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false, defaultValue: "Out"),
                    ToItemId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ToPort = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false, defaultValue: "In")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SequenceLinks", x => x.Id);
                    table.ForeignKey(
                        name: "FK_SequenceLinks_Sequences_SequenceId",
                        column: x => x.SequenceId,
                        principalTable: "Sequences",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });


            migrationBuilder.CreateTable(
                name: "SequenceVariables",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SequenceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DefaultValueJson = table.Column<string>(type: "TEXT", nullable: true),
                    Description = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Scope = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Type = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SequenceVariables", x => x.Id);
                    table.ForeignKey(
                        name: "FK_SequenceVariables_Sequences_SequenceId",
                        column: x => x.SequenceId,
                        principalTable: "Sequences",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });


            migrationBuilder.CreateTable(
                name: "SequenceItemBindings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SequenceItemId = table.Column<Guid>(type: "TEXT", nullable: false),
                    VariableId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Direction = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    LiteralJson = table.Column<string>(type: "TEXT", nullable: true),
                    ParameterName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SequenceItemBindings", x => x.Id);
                    table.ForeignKey(
                        name: "FK_SequenceItemBindings_SequenceItems_SequenceItemId",
                        column: x => x.SequenceItemId,
                        principalTable: "SequenceItems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // With Restrict, a variable still named by any binding cannot be deleted.
                    // VariableId is nullable, so a binding may name no variable, for example one
                    // that carries LiteralJson instead.
                    table.ForeignKey(
                        name: "FK_SequenceItemBindings_SequenceVariables_VariableId",
                        column: x => x.VariableId,
                        principalTable: "SequenceVariables",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });


            // An item binds each parameter at most once per Direction value. The same
            // ParameterName may appear again only with a different Direction.
            migrationBuilder.CreateIndex(
                name: "IX_SequenceItemBindings_SequenceItemId_Direction_ParameterName",
                table: "SequenceItemBindings",
                columns: new[] { "SequenceItemId", "Direction", "ParameterName" },
                unique: true);


            migrationBuilder.CreateIndex(
                name: "IX_SequenceItemBindings_VariableId",
                table: "SequenceItemBindings",
                column: "VariableId");


            migrationBuilder.CreateIndex(
                name: "IX_SequenceItems_SequenceId",
                table: "SequenceItems",
                column: "SequenceId");


            // Each output port of an item feeds at most one link, so a second link from the same
            // item's "Out" port is rejected. Inputs are not unique, and the plain ToItemId index
            // below lets several links enter one item.
            migrationBuilder.CreateIndex(
                name: "IX_SequenceLinks_FromItemId_FromPort",
                table: "SequenceLinks",
                columns: new[] { "FromItemId", "FromPort" },
                unique: true);


            migrationBuilder.CreateIndex(
                name: "IX_SequenceLinks_SequenceId",
                table: "SequenceLinks",
                column: "SequenceId");


            migrationBuilder.CreateIndex(
                name: "IX_SequenceLinks_ToItemId",
                table: "SequenceLinks",
                column: "ToItemId");


            // Variable names are unique within a sequence regardless of Scope, so two variables
            // with the same name collide even with different scopes. Other sequences may reuse the
            // name.
            migrationBuilder.CreateIndex(
                name: "IX_SequenceVariables_SequenceId_Name",
                table: "SequenceVariables",
                columns: new[] { "SequenceId", "Name" },
                unique: true);
        }
    }
}
