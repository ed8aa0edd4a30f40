using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Solvedex.Persistence.Migrations.SqlServer.Company.Migrations
{
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down undoes the whole initial schema. Tables are dropped dependents first, so no
            // foreign key still points at a table being dropped. SQL Server refuses to drop a
            // referenced table, so a reordering can fail the rollback partway.
            migrationBuilder.DropTable(
                name: "AccountingRules");

            migrationBuilder.DropTable(
                name: "AccountsPayable");

            migrationBuilder.DropTable(
                name: "AccountsReceivable");

            migrationBuilder.DropTable(
                name: "BankReconciliationLinkDeductions");

            migrationBuilder.DropTable(
                name: "ChartOfAccounts");

            migrationBuilder.DropTable(
                name: "IntegrationConfigurations");

            migrationBuilder.DropTable(
                name: "IntegrationOutboxes");

            migrationBuilder.DropTable(
                name: "Settings");

            migrationBuilder.DropTable(
                name: "FenrinoOrigenes");

            migrationBuilder.DropTable(
                name: "Suppliers");

            migrationBuilder.DropTable(
                name: "Customers");

            // These remaining tables are referenced by tables dropped above, so they must stay
            // after them.
            migrationBuilder.DropTable(
                name: "BankReconciliationLinks");

            migrationBuilder.DropTable(
                name: "BankTransactions");

            migrationBuilder.DropTable(
                name: "ImportBatches");

            migrationBuilder.DropTable(
                name: "BankAccounts");

            // Banks goes last, after the tables that reference it.
            migrationBuilder.DropTable(
                name: "Banks");
        }
    }
}
