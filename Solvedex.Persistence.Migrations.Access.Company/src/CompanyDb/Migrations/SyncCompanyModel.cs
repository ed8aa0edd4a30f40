/*
 * Adds five Company database tables with their keys and indexes, using varchar, longchar,
 * datetime, integer and bit column types, and Down removes the same five tables together with
 * their rows. Up runs in a fixed order: tables first and indexes last, because each CreateIndex
 * needs its table to exist. The expense-line table's foreign key points at BankTransactions.Id, so
 * that table must already exist when Up runs, or the step fails.
 */
using System;
using Solvedex.Persistence.CompanyDb;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Solvedex.Persistence.CompanyDb.Migrations
{
    /// <summary>
    /// Lleva la cadena al modelo actual de <see cref="CompanyDbContext"/>: crea las tablas que las
    /// migraciones anteriores no crean.
    /// </summary>
    [DbContext(typeof(CompanyDbContext))]
    [Migration("20261213120000_SyncCompanyModel")]
    public class SyncCompanyModel : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Holds account assignments per party. PartyCode is indexed but not unique, so one
            // party code can own several rows. Id has no database default here, so every insert
            // must supply its Guid. CreatedAt is required, while UpdatedAt and UpdatedBy accept
            // null.
            migrationBuilder.CreateTable(
                name: "PartyAccountingAccounts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PartyCode = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false),
                    PartyName = table.Column<string>(type: "varchar(250)", maxLength: 250, nullable: true),
                    AccountCode = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false),
                    Usage = table.Column<int>(type: "integer", nullable: false),
                    Currency = table.Column<string>(type: "varchar(3)", maxLength: 3, nullable: true),
                    CostCenter = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: true),
                    Notes = table.Column<string>(type: "varchar(250)", maxLength: 250, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime", nullable: false),
                    CreatedBy = table.Column<string>(type: "longchar", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "datetime", nullable: true),
                    UpdatedBy = table.Column<string>(type: "longchar", nullable: true)
                },
                constraints: table =>
                {
                    // The key is Id alone, so two rows may repeat the same PartyCode and
                    // AccountCode without a conflict at the database.
                    table.PrimaryKey("PK_PartyAccountingAccounts", x => x.Id);
                });

            // BankName, Currency and AccountNumber are required, while AccountType and Cci may be
            // null. Currency holds at most three characters, so a longer value does not fit the
            // column.
            migrationBuilder.CreateTable(
                name: "PartyBankAccounts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PartyCode = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false),
                    PartyName = table.Column<string>(type: "varchar(250)", maxLength: 250, nullable: true),
                    BankName = table.Column<string>(type: "varchar(100)", maxLength: 100, nullable: false),
                    AccountType = table.Column<string>(type: "varchar(30)", maxLength: 30, nullable: true),
                    Currency = table.Column<string>(type: "varchar(3)", maxLength: 3, nullable: false),
                    AccountNumber = table.Column<string>(type: "varchar(30)", maxLength: 30, nullable: false),
                    Cci = table.Column<string>(type: "varchar(30)", maxLength: 30, nullable: true),
                    Notes = table.Column<string>(type: "varchar(250)", maxLength: 250, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime", nullable: false),
                    CreatedBy = table.Column<string>(type: "longchar", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "datetime", nullable: true),
                    UpdatedBy = table.Column<string>(type: "longchar", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PartyBankAccounts", x => x.Id);
                });

            // The three bit flags are non-nullable, so each row gives every flag a value.
            // DetraccionPercent is decimal(18,2), which allows up to 16 digits before the point
            // and 2 after, so 12.5 is held as 12.50. The unique index created at the end allows
            // only one profile per PartyCode.
            migrationBuilder.CreateTable(
                name: "PartyTaxProfiles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PartyCode = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false),
                    PartyName = table.Column<string>(type: "varchar(250)", maxLength: 250, nullable: true),
                    IsDetraccionSubject = table.Column<bool>(type: "bit", nullable: false),
                    DetraccionCode = table.Column<string>(type: "varchar(3)", maxLength: 3, nullable: true),
                    DetraccionPercent = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    DetraccionAccountNumber = table.Column<string>(type: "varchar(30)", maxLength: 30, nullable: true),
                    IsRetentionAgent = table.Column<bool>(type: "bit", nullable: false),
                    IsPerceptionAgent = table.Column<bool>(type: "bit", nullable: false),
                    SunatState = table.Column<string>(type: "varchar(100)", maxLength: 100, nullable: true),
                    SunatCondition = table.Column<string>(type: "varchar(100)", maxLength: 100, nullable: true),
                    SunatCheckedAt = table.Column<DateTime>(type: "datetime", nullable: true),
                    Notes = table.Column<string>(type: "varchar(250)", maxLength: 250, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime", nullable: false),
                    CreatedBy = table.Column<string>(type: "longchar", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "datetime", nullable: true),
                    UpdatedBy = table.Column<string>(type: "longchar", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PartyTaxProfiles", x => x.Id);
                });

            // Keyed by SharedRuleId itself rather than a separate Id, so each shared rule has at
            // most one row, and a second insert for the same rule fails on the key. There are no
            // audit columns, only the required At value and the optional RuleName.
            migrationBuilder.CreateTable(
                name: "SharedRuleTombstones",
                columns: table => new
                {
                    SharedRuleId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    WasDeleted = table.Column<bool>(type: "bit", nullable: false),
                    At = table.Column<DateTime>(type: "datetime", nullable: false),
                    RuleName = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SharedRuleTombstones", x => x.SharedRuleId);
                });

            // Holds lines that belong to a bank transaction. Each line has a required AccountCode
            // and a required Amount stored as decimal(18,2), for example 150.00.
            migrationBuilder.CreateTable(
                name: "BankTransactionDirectExpenseLines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    BankTransactionId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    AccountCode = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false),
                    Description = table.Column<string>(type: "varchar(250)", maxLength: 250, nullable: true),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BankTransactionDirectExpenseLines", x => x.Id);
                    // Cascade means that deleting a BankTransactions row also deletes every line
                    // pointing to it. Since BankTransactionId is non-null, each line must name an
                    // existing transaction when it is inserted.
                    table.ForeignKey(
                        name: "FK_BankTransactionDirectExpenseLines_BankTransactions_BankTransactionId",
                        column: x => x.BankTransactionId,
                        principalTable: "BankTransactions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes the foreign key column, so reading the lines of one transaction, and the
            // cascade delete, can find rows without scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_BankTransactionDirectExpenseLines_BankTransactionId",
                table: "BankTransactionDirectExpenseLines",
                column: "BankTransactionId");

            // Non-unique, like the next index: it speeds lookups by party code while still
            // allowing several rows per code.
            migrationBuilder.CreateIndex(
                name: "IX_PartyAccountingAccounts_PartyCode",
                table: "PartyAccountingAccounts",
                column: "PartyCode");

            migrationBuilder.CreateIndex(
                name: "IX_PartyBankAccounts_PartyCode",
                table: "PartyBankAccounts",
                column: "PartyCode");

            // Unique, so inserting a second tax profile with a PartyCode already present fails.
            // The table is new and empty at this point, so building the index cannot meet existing
            // duplicates.
            migrationBuilder.CreateIndex(
                name: "IX_PartyTaxProfiles_PartyCode",
                table: "PartyTaxProfiles",
                column: "PartyCode",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the child side of the BankTransactions foreign key removes that constraint
            // and its index with it, and leaves BankTransactions and its rows untouched.
            migrationBuilder.DropTable(
                name: "BankTransactionDirectExpenseLines");

            // The remaining drops have no dependencies among them. Each one removes the table's
            // indexes and all of its stored rows, which Down does not keep.
            migrationBuilder.DropTable(
                name: "PartyAccountingAccounts");

            migrationBuilder.DropTable(
                name: "PartyBankAccounts");

            migrationBuilder.DropTable(
                name: "PartyTaxProfiles");

            // SharedRuleTombstones is dropped because this Up created it, so its rows are lost on
            // the way down.
            migrationBuilder.DropTable(
                name: "SharedRuleTombstones");
        }
    }
}
