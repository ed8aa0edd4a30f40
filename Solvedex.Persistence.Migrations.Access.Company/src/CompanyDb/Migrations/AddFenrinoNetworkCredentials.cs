/*
 * Adds two nullable columns, NetworkUsername and NetworkPasswordProtected, to
 * IntegrationConfigurations on Up and drops both on Down; existing configuration rows hold NULL in
 * each until values are written.
 */
using Solvedex.Persistence.CompanyDb;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Solvedex.Persistence.CompanyDb.Migrations
{
    [DbContext(typeof(CompanyDbContext))]
    [Migration("20261015120000_AddFenrinoNetworkCredentials")]
    public class AddFenrinoNetworkCredentials : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "NetworkUsername",
                table: "IntegrationConfigurations",
                type: "varchar(200)",
                maxLength: 200,
                nullable: true);

            // The explicit type string "longchar" is used as the column's store type, with the
            // maxLength of 500 given alongside it.
            migrationBuilder.AddColumn<string>(
                name: "NetworkPasswordProtected",
                table: "IntegrationConfigurations",
                type: "longchar",
                maxLength: 500,
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down removes the columns in the same order Up created them, and any stored username
            // or protected value is lost.
            migrationBuilder.DropColumn(
                name: "NetworkUsername",
                table: "IntegrationConfigurations");

            migrationBuilder.DropColumn(
                name: "NetworkPasswordProtected",
                table: "IntegrationConfigurations");
        }
    }
}
