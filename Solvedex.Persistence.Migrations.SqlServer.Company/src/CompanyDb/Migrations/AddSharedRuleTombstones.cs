/*
 * Creates the SharedRuleTombstones table, which holds at most one row per SharedRuleId because
 * that column is the primary key. Down drops the whole table together with its rows.
 */
using System;
using Solvedex.Persistence.CompanyDb;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Solvedex.Persistence.CompanyDb.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CompanyDbContext))]
    [Migration("20261023130000_AddSharedRuleTombstones")]
    public class AddSharedRuleTombstones : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A second insert with the same SharedRuleId fails on the key. SharedVersion is stored
            // as bit, not as a number, and Name may be NULL or up to 150 characters.
            migrationBuilder.CreateTable(
                name: "SharedRuleTombstones",
                columns: table => new
                {
                    SharedRuleId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    SharedVersion = table.Column<bool>(type: "bit", nullable: false),
                    SeenAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_SharedRuleTombstones", x => x.SharedRuleId));
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its primary key, so no separate constraint step is
            // needed.
            migrationBuilder.DropTable(name: "SharedRuleTombstones");
        }
    }
}
