/*
 * Adds an opt-in boolean flag to AccountingRules and a nullable GroupKey to IntegrationOutboxes,
 * then indexes GroupKey. Up adds the columns before the index because the index needs its column.
 * Down reverses these steps in the opposite order.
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
    [Migration("20261027120000_AddGroupedRuleEntries")]
    public class AddGroupedRuleEntries : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Regla opt-in: default false — las reglas existentes no
            // cambian de comportamiento.
            migrationBuilder.AddColumn<bool>(
                name: "GroupIntoSingleEntry",
                table: "AccountingRules",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // The column is nullable and has no default, so existing outbox rows get NULL and need
            // no backfill.
            migrationBuilder.AddColumn<Guid>(
                name: "GroupKey",
                table: "IntegrationOutboxes",
                type: "uniqueidentifier",
                nullable: true);

            // The index is not unique, so many outbox rows can share one GroupKey value and still
            // be found by it.
            migrationBuilder.CreateIndex(
                name: "IX_IntegrationOutboxes_GroupKey",
                table: "IntegrationOutboxes",
                column: "GroupKey");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is dropped before its column because SQL Server refuses to drop a column
            // that an index still references.
            migrationBuilder.DropIndex(
                name: "IX_IntegrationOutboxes_GroupKey",
                table: "IntegrationOutboxes");

            migrationBuilder.DropColumn(
                name: "GroupKey",
                table: "IntegrationOutboxes");

            // Dropping the flag discards each rule's setting, so rolling back and reapplying
            // resets every rule to false.
            migrationBuilder.DropColumn(
                name: "GroupIntoSingleEntry",
                table: "AccountingRules");
        }
    }
}
