/*
 * Adds three nullable columns to AccountingRules and indexes SharedRuleId, and Down removes the
 * index and then the columns. None of the columns has a default, so existing rules get NULL in
 * each of them and keep working without a backfill. The index is created only after its column
 * exists.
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
    [Migration("20261023120000_AddSharedAccountingRules")]
    public class AddSharedAccountingRules : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so rules without a shared link simply hold NULL. This
            // migration declares no foreign key for it.
            migrationBuilder.AddColumn<Guid>(
                name: "SharedRuleId",
                table: "AccountingRules",
                type: "uniqueidentifier",
                nullable: true);

            // The store type and maxLength both allow 20 characters, so SQL Server rejects a
            // longer value when it is written.
            migrationBuilder.AddColumn<string>(
                name: "BankShortCode",
                table: "AccountingRules",
                type: "nvarchar(20)",
                maxLength: 20,
                nullable: true);

            // Because the column is nullable, NULL stays separate from any stored integer,
            // including 0.
            migrationBuilder.AddColumn<int>(
                name: "BankAccountTypeFilter",
                table: "AccountingRules",
                type: "int",
                nullable: true);

            // The index is not unique, so several rules may carry the same SharedRuleId.
            migrationBuilder.CreateIndex(
                name: "IX_AccountingRules_SharedRuleId",
                table: "AccountingRules",
                column: "SharedRuleId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index must be dropped before SharedRuleId, because SQL Server will not drop an
            // indexed column.
            migrationBuilder.DropIndex(
                name: "IX_AccountingRules_SharedRuleId",
                table: "AccountingRules");

            migrationBuilder.DropColumn(
                name: "SharedRuleId",
                table: "AccountingRules");

            // Dropping these columns deletes their stored values, and reapplying Up brings them
            // back as NULL.
            migrationBuilder.DropColumn(
                name: "BankShortCode",
                table: "AccountingRules");

            migrationBuilder.DropColumn(
                name: "BankAccountTypeFilter",
                table: "AccountingRules");
        }
    }
}
