/*
 * Adds five nullable analysis columns to BankTransactions on Up and drops the same five on Down,
 * letting a transaction record when and against what it was analyzed without changing existing
 * rows. The two methods mirror each other column for column, so a revert leaves the table shaped
 * as before, though any values written into these columns are lost.
 */
using System;
using Solvedex.Persistence.CompanyDb;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Solvedex.Persistence.CompanyDb.Migrations
{
    [DbContext(typeof(CompanyDbContext))]
    [Migration("20261014000000_AddBankTransactionAnalysis")]
    public class AddBankTransactionAnalysis : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so transactions that already exist start with no analysis timestamp.
            migrationBuilder.AddColumn<DateTime>(
                name: "AnalyzedAt",
                table: "BankTransactions",
                type: "datetime",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "AnalysisDocumentId",
                table: "BankTransactions",
                type: "uniqueidentifier",
                nullable: true);

            // Stored as a nullable integer, so rows not yet analyzed carry NULL rather than a zero
            // value.
            migrationBuilder.AddColumn<int>(
                name: "AnalysisTargetType",
                table: "BankTransactions",
                type: "integer",
                nullable: true);

            // decimal(18,2) keeps 18 digits with 2 after the point, so at most 16 digits fit
            // before it, as in 9999999999999999.99.
            migrationBuilder.AddColumn<decimal>(
                name: "AnalysisAmount",
                table: "BankTransactions",
                type: "decimal(18,2)",
                precision: 18,
                scale: 2,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "AnalysisSummary",
                table: "BankTransactions",
                type: "varchar(250)",
                maxLength: 250,
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "AnalyzedAt",
                table: "BankTransactions");

            migrationBuilder.DropColumn(
                name: "AnalysisDocumentId",
                table: "BankTransactions");

            migrationBuilder.DropColumn(
                name: "AnalysisTargetType",
                table: "BankTransactions");

            migrationBuilder.DropColumn(
                name: "AnalysisAmount",
                table: "BankTransactions");

            migrationBuilder.DropColumn(
                name: "AnalysisSummary",
                table: "BankTransactions");
        }
    }
}
