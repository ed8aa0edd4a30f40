/*
 * Adds a nullable ExchangeRateSource text column of up to 20 characters to the Settings table on
 * Up and drops it on Down, so existing Settings rows start with NULL and reverting removes any
 * stored value.
 */
using Solvedex.Persistence.CompanyDb;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Solvedex.Persistence.CompanyDb.Migrations
{
    [DbContext(typeof(CompanyDbContext))]
    [Migration("20261014120000_AddExchangeRateSource")]
    public class AddExchangeRateSource : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "ExchangeRateSource",
                table: "Settings",
                type: "varchar(20)",
                maxLength: 20,
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Only this one column is touched, matching Up exactly.
            migrationBuilder.DropColumn(
                name: "ExchangeRateSource",
                table: "Settings");
        }
    }
}
