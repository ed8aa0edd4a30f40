/*
 * Extends the Banks table with two optional text columns, Ruc and LegalName, when applied, and
 * removes them again when reverted; EF Core picks Up or Down by the migration id below, whose
 * numeric prefix orders it among the migrations of CompanyDbContext.
 */
using Solvedex.Persistence.CompanyDb;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Solvedex.Persistence.CompanyDb.Migrations
{
    [DbContext(typeof(CompanyDbContext))]
    [Migration("20261005000000_AddBankRucAndLegalName")]
    public class AddBankRucAndLegalName : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both columns are nullable, so existing Banks rows receive NULL and no default value
            // is needed; Ruc holds at most 11 characters.
            migrationBuilder.AddColumn<string>(
                name: "Ruc",
                table: "Banks",
                type: "varchar(11)",
                maxLength: 11,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LegalName",
                table: "Banks",
                type: "varchar(200)",
                maxLength: 200,
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "Ruc",
                table: "Banks");

            migrationBuilder.DropColumn(
                name: "LegalName",
                table: "Banks");
        }
    }
}
