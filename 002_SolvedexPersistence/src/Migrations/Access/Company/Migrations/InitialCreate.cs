using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Solvedex.Persistence.Migrations.Access.Company.Migrations
{
    public partial class InitialCreate : Migration
    {
        /// <summary>
        /// Reverses the initial schema by dropping every table it created; dependent tables go
        /// before the tables they reference, so each drop succeeds while foreign keys still exist.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "AccountingRules");

            migrationBuilder.DropTable(name: "AccountsPayable");

            migrationBuilder.DropTable(name: "AccountsReceivable");

            migrationBuilder.DropTable(name: "BankReconciliationLinkDeductions");

            migrationBuilder.DropTable(name: "ChartOfAccounts");

            migrationBuilder.DropTable(name: "IntegrationConfigurations");

            migrationBuilder.DropTable(name: "IntegrationOutboxes");

            migrationBuilder.DropTable(name: "Settings");

            migrationBuilder.DropTable(name: "FenrinoOrigenes");

            migrationBuilder.DropTable(name: "Suppliers");

            // Customers is dropped only after AccountsReceivable is gone, and Suppliers after
            // AccountsPayable.
            migrationBuilder.DropTable(name: "Customers");

            // Links follow their deductions and precede BankTransactions; ImportBatches,
            // BankAccounts and Banks come last because the earlier tables depend on them.
            migrationBuilder.DropTable(name: "BankReconciliationLinks");

            migrationBuilder.DropTable(name: "BankTransactions");

            migrationBuilder.DropTable(name: "ImportBatches");

            migrationBuilder.DropTable(name: "BankAccounts");

            migrationBuilder.DropTable(name: "Banks");
        }
    }
}
