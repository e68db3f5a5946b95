/*
 * Creates the settings table, which holds one JSON value per key along with a scope number, an
 * optional scope reference id and an update time. Up builds the table with Key as its only primary
 * key and adds a non-unique index on Scope and ScopeRefId. Down drops the table again.
 * BuildTargetModel records the same entity shape, so EF Core can compare the model after this
 * migration with later changes.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Zensavex.Persistence;

#nullable disable

namespace Zensavex.Persistence.Migrations
{
    [DbContext(typeof(ZensavexDbContext))]
    [Migration("20260418154920_InitialCreate")]
    public class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Key is limited to 200 characters and is the whole primary key, so a key string can
            // appear in only one row, whatever its Scope or ScopeRefId.
            migrationBuilder.CreateTable(
                name: "settings",
                columns: table => new
                {
                    Key = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Scope = table.Column<int>(type: "INTEGER", nullable: false),
                    ScopeRefId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ValueJson = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_settings", x => x.Key);
                });

            // The index is not unique and puts Scope first, so it helps queries that filter by
            // scope alone or by scope and reference id together.
            migrationBuilder.CreateIndex(
                name: "IX_settings_Scope_ScopeRefId",
                table: "settings",
                columns: new[] { "Scope", "ScopeRefId" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table removes its index too, so Down needs no separate DropIndex.
            migrationBuilder.DropTable(
                name: "settings");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "8.0.10");

            // The entity is named by string, which keeps this snapshot independent of the entity
            // class's current shape.
            modelBuilder.Entity("Zensavex.Domain.Entities.Setting", b =>
                {
                    b.Property<string>("Key")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("Scope")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("ScopeRefId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("ValueJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Key");

                    b.HasIndex("Scope", "ScopeRefId");

                    b.ToTable("settings");
                });
#pragma warning restore 612, 618
        }
    }
}
