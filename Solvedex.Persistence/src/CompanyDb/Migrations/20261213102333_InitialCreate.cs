/*
 * Creates the full company schema on MySQL, with utf8mb4 text throughout. The master tables come
 * first: rules, banks, chart of accounts, parties, integration settings, settings and tombstones.
 * Then comes the chain that BankTransactions anchors: accounts, import batches, transactions,
 * links, direct-expense lines, outboxes and deductions. Up creates each table only after every
 * table its foreign keys point to, seeds one Settings row, and adds all indexes last. Down drops
 * each referencing table before the table it references. Guid keys are char(36) with
 * ascii_general_ci, most money is decimal(18,2), and timestamps are datetime(6) with microseconds.
 */
using System;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Solvedex.Persistence.CompanyDb.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The database default charset is set before any table exists. Every table and text
            // column still repeats the utf8mb4 annotation. An explicit column charset overrides
            // the database default in MySQL, so the text columns keep utf8mb4 whatever the default
            // becomes.
            migrationBuilder.AlterDatabase()
                .Annotation("MySql:CharSet", "utf8mb4");

            // Rules match on text. Name, DescriptionContains, AccountCode, Priority, IsActive and
            // GroupIntoSingleEntry are required. FlujoEfectivoCode, MedioPagoCode, BankShortCode,
            // BankAccountTypeFilter and SharedRuleId are nullable, so a rule may leave them unset.
            // SharedRuleId has no foreign key and is only indexed further down.
            migrationBuilder.CreateTable(
                name: "AccountingRules",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Name = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    DescriptionContains = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    AccountCode = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Priority = table.Column<int>(type: "int", nullable: false),
                    IsActive = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    FlujoEfectivoCode = table.Column<string>(type: "varchar(4)", maxLength: 4, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    MedioPagoCode = table.Column<string>(type: "varchar(3)", maxLength: 3, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    SharedRuleId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    BankShortCode = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    BankAccountTypeFilter = table.Column<int>(type: "int", nullable: true),
                    GroupIntoSingleEntry = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    CreatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    UpdatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // A Guid Id alone is the primary key here, as in every other Guid-keyed table.
                    // No value-generation annotation is set, so the value is not produced by the
                    // database and must come from the client on insert.
                    table.PrimaryKey("PK_AccountingRules", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Banks is a root table. BankAccounts references it with Restrict, so a bank that
            // still has accounts cannot be deleted. ShortCode, Ruc and LegalName are optional. Ruc
            // is capped at 11 characters, the same width as Ruc in IntegrationConfigurations.
            migrationBuilder.CreateTable(
                name: "Banks",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Name = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ShortCode = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Ruc = table.Column<string>(type: "varchar(11)", maxLength: 11, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    LegalName = table.Column<string>(type: "varchar(200)", maxLength: 200, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    IsActive = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    CreatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    UpdatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // No index is declared on Banks besides the primary key, so ShortCode and Name
                    // are not constrained to be unique.
                    table.PrimaryKey("PK_Banks", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Code is 20 characters, matching the AccountCode and ChartAccountCode columns of
            // other tables. It is made unique by IX_ChartOfAccounts_Code. ParentCode is a plain
            // string with no foreign key, so the database does not enforce the parent chain.
            migrationBuilder.CreateTable(
                name: "ChartOfAccounts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Code = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Name = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ParentCode = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Nature = table.Column<int>(type: "int", nullable: false),
                    Source = table.Column<int>(type: "int", nullable: false),
                    PermiteMovimientos = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    IsActive = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    ExternalId = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    LastSyncedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    FenrinoLevelCode = table.Column<string>(type: "varchar(5)", maxLength: 5, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    FenrinoTypeCode = table.Column<string>(type: "varchar(5)", maxLength: 5, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    FenrinoColumnECode = table.Column<string>(type: "varchar(5)", maxLength: 5, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    FenrinoAmarreDebeCode = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    FenrinoAmarreHaberCode = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    FenrinoBComp = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    FenrinoAmeCode = table.Column<string>(type: "varchar(5)", maxLength: 5, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    FenrinoCuentaE = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    TipoCuenta = table.Column<int>(type: "int", nullable: false),
                    Presentacion = table.Column<int>(type: "int", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    CreatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    UpdatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // Nature, Source, TipoCuenta and Presentacion are required ints.
                    // PermiteMovimientos and IsActive are required booleans stored as tinyint(1).
                    // All the Fenrino* columns are nullable short strings.
                    table.PrimaryKey("PK_ChartOfAccounts", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Customers.Code gets an index that is not unique, so the database accepts two
            // customers with the same code. Receivables copy their own CustomerCode and
            // CustomerName, and CustomerId there is nullable. A receivable can therefore exist
            // without any Customers row.
            migrationBuilder.CreateTable(
                name: "Customers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Code = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Name = table.Column<string>(type: "varchar(200)", maxLength: 200, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    IsActive = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    Source = table.Column<int>(type: "int", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    NameEditedManually = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    CreatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    UpdatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // NameEditedManually is a required flag alongside Source and LastSyncedAt.
                    table.PrimaryKey("PK_Customers", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Origin codes are 10 characters and unique, matching the width of
            // BankAccounts.FenrinoOrigenCode. No foreign key joins the two, so a bank account can
            // hold a code absent from this table. JournalPreparationService only checks that the
            // bank account's code is not blank.
            migrationBuilder.CreateTable(
                name: "FenrinoOrigenes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Code = table.Column<string>(type: "varchar(10)", maxLength: 10, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Description = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    IsActive = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    CreatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    UpdatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // Code uniqueness is added later by IX_FenrinoOrigenes_Code, not here.
                    table.PrimaryKey("PK_FenrinoOrigenes", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // There is one row per SystemKey, enforced by a unique index below. The connection
            // fields are all nullable: host, port, database name and user, file path, network
            // user, portal user and endpoint. This lets one table hold differently shaped
            // configurations. SystemKey, IsEnabled, AccountingSystem and CredentialKey are
            // required.
            migrationBuilder.CreateTable(
                name: "IntegrationConfigurations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    SystemKey = table.Column<int>(type: "int", nullable: false),
                    IsEnabled = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    AccountingSystem = table.Column<int>(type: "int", nullable: false),
                    DatabaseType = table.Column<int>(type: "int", nullable: true),
                    Host = table.Column<string>(type: "varchar(200)", maxLength: 200, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Port = table.Column<int>(type: "int", nullable: true),
                    DatabaseName = table.Column<string>(type: "varchar(100)", maxLength: 100, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    DatabaseUsername = table.Column<string>(type: "varchar(100)", maxLength: 100, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    FilePath = table.Column<string>(type: "varchar(400)", maxLength: 400, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    NetworkUsername = table.Column<string>(type: "varchar(200)", maxLength: 200, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    NetworkPasswordProtected = table.Column<string>(type: "varchar(500)", maxLength: 500, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Ruc = table.Column<string>(type: "varchar(11)", maxLength: 11, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PortalUsername = table.Column<string>(type: "varchar(100)", maxLength: 100, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ApiEndpoint = table.Column<string>(type: "varchar(400)", maxLength: 400, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CredentialKey = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    LastTestedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    LastTestSucceeded = table.Column<bool>(type: "tinyint(1)", nullable: true),
                    LastTestMessage = table.Column<string>(type: "varchar(500)", maxLength: 500, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    CreatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    UpdatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // LastTestSucceeded is a nullable bool, so it can hold true, false or no value
                    // at all, next to the nullable LastTestedAt and LastTestMessage.
                    table.PrimaryKey("PK_IntegrationConfigurations", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // The three Party* tables key on PartyCode text with no foreign key to Customers or
            // Suppliers, so nothing ties a code to either table. Usage is a required int. Currency
            // is optional and 3 characters wide.
            migrationBuilder.CreateTable(
                name: "PartyAccountingAccounts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    PartyCode = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PartyName = table.Column<string>(type: "varchar(250)", maxLength: 250, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    AccountCode = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Usage = table.Column<int>(type: "int", nullable: false),
                    Currency = table.Column<string>(type: "varchar(3)", maxLength: 3, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CostCenter = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Notes = table.Column<string>(type: "varchar(250)", maxLength: 250, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    CreatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    UpdatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // PartyCode here is indexed without uniqueness, so one party can have several
                    // accounting-account rows.
                    table.PrimaryKey("PK_PartyAccountingAccounts", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // PartyBankAccounts requires BankName, Currency and AccountNumber. Cci and AccountType
            // are optional. Currency is 3 characters, like BankAccounts.Currency, while
            // CurrencyCode on receivables and payables is 2.
            migrationBuilder.CreateTable(
                name: "PartyBankAccounts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    PartyCode = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PartyName = table.Column<string>(type: "varchar(250)", maxLength: 250, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    BankName = table.Column<string>(type: "varchar(100)", maxLength: 100, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    AccountType = table.Column<string>(type: "varchar(30)", maxLength: 30, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Currency = table.Column<string>(type: "varchar(3)", maxLength: 3, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    AccountNumber = table.Column<string>(type: "varchar(30)", maxLength: 30, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Cci = table.Column<string>(type: "varchar(30)", maxLength: 30, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Notes = table.Column<string>(type: "varchar(250)", maxLength: 250, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    CreatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    UpdatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // PartyCode is indexed without uniqueness, so one party can have several bank
                    // accounts.
                    table.PrimaryKey("PK_PartyBankAccounts", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Tax profiles require the IsDetraccionSubject, IsRetentionAgent and IsPerceptionAgent
            // flags. DetraccionCode, DetraccionPercent (decimal(18,2)), DetraccionAccountNumber,
            // SunatState, SunatCondition and SunatCheckedAt may all be null.
            migrationBuilder.CreateTable(
                name: "PartyTaxProfiles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    PartyCode = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PartyName = table.Column<string>(type: "varchar(250)", maxLength: 250, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    IsDetraccionSubject = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    DetraccionCode = table.Column<string>(type: "varchar(3)", maxLength: 3, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    DetraccionPercent = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    DetraccionAccountNumber = table.Column<string>(type: "varchar(30)", maxLength: 30, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    IsRetentionAgent = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    IsPerceptionAgent = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    SunatState = table.Column<string>(type: "varchar(100)", maxLength: 100, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    SunatCondition = table.Column<string>(type: "varchar(100)", maxLength: 100, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    SunatCheckedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    Notes = table.Column<string>(type: "varchar(250)", maxLength: 250, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    CreatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    UpdatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // Unlike the other two party tables, PartyTaxProfiles gets a unique PartyCode
                    // index below, so each code has at most one profile.
                    table.PrimaryKey("PK_PartyTaxProfiles", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Settings is the only table with an int identity key. BaseCurrency and
            // HiddenModuleKeys are required longtext, and ExchangeRateSource is optional. Its only
            // row is inserted explicitly after all tables exist.
            migrationBuilder.CreateTable(
                name: "Settings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    CurrentFiscalYear = table.Column<int>(type: "int", nullable: false),
                    BaseCurrency = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ExchangeRateSource = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    HiddenModuleKeys = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // Settings has no foreign keys and no other indexes.
                    table.PrimaryKey("PK_Settings", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Tombstones are keyed by SharedRuleId itself, so there is at most one per shared id.
            // Recording the same id again must update the existing row rather than insert a new
            // one. WasDeleted and At are required; RuleName is optional.
            migrationBuilder.CreateTable(
                name: "SharedRuleTombstones",
                columns: table => new
                {
                    SharedRuleId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    WasDeleted = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    At = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    RuleName = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // The key is the Guid column itself, with no separate Id column as the other
                    // tables have.
                    table.PrimaryKey("PK_SharedRuleTombstones", x => x.SharedRuleId);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Suppliers has the same columns as Customers, including a non-unique Code index.
            migrationBuilder.CreateTable(
                name: "Suppliers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Code = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Name = table.Column<string>(type: "varchar(200)", maxLength: 200, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    IsActive = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    Source = table.Column<int>(type: "int", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    NameEditedManually = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    CreatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    UpdatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // SupplierId on AccountsPayable is nullable, so payables do not need a
                    // Suppliers row.
                    table.PrimaryKey("PK_Suppliers", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // BankAccounts is the first table with a foreign key and is created after Banks.
            // ChartAccountCode and FenrinoOrigenCode are nullable, but JournalPreparationService
            // needs both. A blank origin returns an error, and the chart code is read for the bank
            // line. AccountNumber allows 50 characters and Cci 20.
            migrationBuilder.CreateTable(
                name: "BankAccounts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    BankId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    AccountNumber = table.Column<string>(type: "varchar(50)", maxLength: 50, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Cci = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Alias = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Currency = table.Column<string>(type: "varchar(3)", maxLength: 3, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    AccountType = table.Column<int>(type: "int", nullable: false),
                    IsActive = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    ChartAccountCode = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    FenrinoOrigenCode = table.Column<string>(type: "varchar(10)", maxLength: 10, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    CreatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    UpdatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // Currency is required and 3 characters wide, and AccountType is a required
                    // int.
                    table.PrimaryKey("PK_BankAccounts", x => x.Id);
                    // Restrict means deleting a bank fails while any of its accounts remain.
                    // Nothing removes them automatically.
                    table.ForeignKey(
                        name: "FK_BankAccounts_Banks_BankId",
                        column: x => x.BankId,
                        principalTable: "Banks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Receivables carry the document's own data so they stand without Customers: code,
            // name, type, number, dates, balance and chart account. Amount is nullable but Balance
            // is required. A null or blank ChartAccountCode makes JournalPreparationService reject
            // a linked document with its 'no tiene cuenta contable' message.
            migrationBuilder.CreateTable(
                name: "AccountsReceivable",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    CustomerId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    CustomerCode = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CustomerName = table.Column<string>(type: "varchar(200)", maxLength: 200, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    DocumentTypeCode = table.Column<string>(type: "varchar(5)", maxLength: 5, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    DocumentNumber = table.Column<string>(type: "varchar(40)", maxLength: 40, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    IssueDate = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    DueDate = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    Balance = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    CurrencyCode = table.Column<string>(type: "varchar(2)", maxLength: 2, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ChartAccountCode = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ExternalId = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Source = table.Column<int>(type: "int", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    VoucherNumber = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    VoucherDate = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    Glosa = table.Column<string>(type: "varchar(250)", maxLength: 250, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    GlosaEditedManually = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    CreatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    UpdatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // VoucherNumber, VoucherDate and Glosa are optional. GlosaEditedManually,
                    // Source and the audit CreatedAt are required.
                    table.PrimaryKey("PK_AccountsReceivable", x => x.Id);
                    // CustomerId is nullable, so the constraint is checked only when a value is
                    // set. Restrict blocks deleting a customer that still has receivables pointing
                    // at it.
                    table.ForeignKey(
                        name: "FK_AccountsReceivable_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Payables have the same shape as receivables, with supplier columns in place of
            // customer ones. JournalPreparationService reads six fields from either table:
            // account, party, number, type, issue date and due date. It treats every link whose
            // target is not Receivable as a payable.
            migrationBuilder.CreateTable(
                name: "AccountsPayable",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    SupplierId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    SupplierCode = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    SupplierName = table.Column<string>(type: "varchar(200)", maxLength: 200, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    DocumentTypeCode = table.Column<string>(type: "varchar(5)", maxLength: 5, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    DocumentNumber = table.Column<string>(type: "varchar(40)", maxLength: 40, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    IssueDate = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    DueDate = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    Balance = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    CurrencyCode = table.Column<string>(type: "varchar(2)", maxLength: 2, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ChartAccountCode = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ExternalId = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Source = table.Column<int>(type: "int", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    VoucherNumber = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    VoucherDate = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    Glosa = table.Column<string>(type: "varchar(250)", maxLength: 250, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    GlosaEditedManually = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    CreatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    UpdatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // DocumentTypeCode is required and 5 characters; DocumentNumber is required
                    // and 40.
                    table.PrimaryKey("PK_AccountsPayable", x => x.Id);
                    // SupplierId is nullable, so the constraint is checked only when a value is
                    // set. Restrict blocks deleting a supplier that still has payables.
                    table.ForeignKey(
                        name: "FK_AccountsPayable_Suppliers_SupplierId",
                        column: x => x.SupplierId,
                        principalTable: "Suppliers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Each import batch belongs to one bank account. FileHash is up to 64 characters and
            // becomes unique together with BankAccountId below. Inserting a second batch with the
            // same hash for one account therefore fails at the database, while another account may
            // reuse the hash. RowCount, ImportedCount, SkippedCount and Status are required ints.
            migrationBuilder.CreateTable(
                name: "ImportBatches",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    BankAccountId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    FileName = table.Column<string>(type: "varchar(260)", maxLength: 260, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    FileHash = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    RowCount = table.Column<int>(type: "int", nullable: false),
                    ImportedCount = table.Column<int>(type: "int", nullable: false),
                    SkippedCount = table.Column<int>(type: "int", nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false),
                    ErrorMessage = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    CreatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    UpdatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // ErrorMessage is unbounded longtext and nullable.
                    table.PrimaryKey("PK_ImportBatches", x => x.Id);
                    // Restrict keeps a bank account from being deleted while batches point to it.
                    table.ForeignKey(
                        name: "FK_ImportBatches_BankAccounts_BankAccountId",
                        column: x => x.BankAccountId,
                        principalTable: "BankAccounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // BankTransactions is the hub that links, direct-expense lines and outboxes reference.
            // Debit, Credit and Amount are required decimal(18,2). JournalPreparationService
            // treats Credit > 0 as incoming and otherwise uses Debit. Currency is a required
            // 3-character code, compared there to "USD" without regard to case. ManualExchangeRate
            // is decimal(18,7) and is applied only when positive. ItfAmount has no precision set
            // and maps to decimal(65,30).
            migrationBuilder.CreateTable(
                name: "BankTransactions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    BankAccountId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    ImportBatchId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    TransactionDate = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    ValueDate = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    Description = table.Column<string>(type: "varchar(500)", maxLength: 500, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Reference = table.Column<string>(type: "varchar(200)", maxLength: 200, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    DocumentNumber = table.Column<string>(type: "varchar(50)", maxLength: 50, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Debit = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Credit = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Balance = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    Currency = table.Column<string>(type: "varchar(3)", maxLength: 3, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    SourceFile = table.Column<string>(type: "varchar(260)", maxLength: 260, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    SourceRow = table.Column<int>(type: "int", nullable: true),
                    ItfAmount = table.Column<decimal>(type: "decimal(65,30)", nullable: true),
                    Status = table.Column<int>(type: "int", nullable: false),
                    DirectExpenseAccountCode = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    DirectExpensePartyCode = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    DirectExpensePartyName = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    DirectExpenseDocumentTypeCode = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    DirectExpenseDocumentNumber = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    DirectExpenseRuleId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    DirectExpenseRuleName = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    FlujoEfectivoCode = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    MedioPagoCode = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ManualExchangeRate = table.Column<decimal>(type: "decimal(18,7)", precision: 18, scale: 7, nullable: true),
                    ManualGlosa = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    AnalyzedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    AnalysisDocumentId = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    AnalysisTargetType = table.Column<int>(type: "int", nullable: true),
                    AnalysisAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    AnalysisSummary = table.Column<string>(type: "varchar(250)", maxLength: 250, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    CreatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    UpdatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // The DirectExpense* columns are longtext. DirectExpenseAccountCode feeds the
                    // single fallback line when no BankTransactionDirectExpenseLines rows exist.
                    // The party, type and number columns go on every direct-expense line. The
                    // Analysis* columns are all nullable.
                    table.PrimaryKey("PK_BankTransactions", x => x.Id);
                    // Both BankAccountId and ImportBatchId are required, so every transaction
                    // belongs to a batch. Restrict on each means a transaction blocks deletion of
                    // its account and of its batch.
                    table.ForeignKey(
                        name: "FK_BankTransactions_BankAccounts_BankAccountId",
                        column: x => x.BankAccountId,
                        principalTable: "BankAccounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // ImportBatches is created before this table, so this foreign key can be
                    // declared here.
                    table.ForeignKey(
                        name: "FK_BankTransactions_ImportBatches_ImportBatchId",
                        column: x => x.ImportBatchId,
                        principalTable: "ImportBatches",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // A link ties one transaction to one document. DocumentId has no foreign key because
            // it points into AccountsReceivable or AccountsPayable, depending on TargetType.
            // Deleting a document leaves its links in place. JournalPreparationService reports
            // such a link as an error when building the entry. Amount is required, and Notes, when
            // not blank, replaces the glosa of the document's line.
            migrationBuilder.CreateTable(
                name: "BankReconciliationLinks",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    BankTransactionId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    TargetType = table.Column<int>(type: "int", nullable: false),
                    DocumentId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Notes = table.Column<string>(type: "varchar(250)", maxLength: 250, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    CreatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    UpdatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // Each link row has its own Guid key, so the same transaction and document
                    // pair can appear more than once.
                    table.PrimaryKey("PK_BankReconciliationLinks", x => x.Id);
                    // Cascade: deleting a transaction deletes its links. Through the cascade on
                    // BankReconciliationLinkDeductions, their deductions go too.
                    table.ForeignKey(
                        name: "FK_BankReconciliationLinks_BankTransactions_BankTransactionId",
                        column: x => x.BankTransactionId,
                        principalTable: "BankTransactions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Direct-expense lines hold only an account, an optional description and an amount.
            // Party and document data come from the parent transaction, and these rows carry no
            // audit columns.
            migrationBuilder.CreateTable(
                name: "BankTransactionDirectExpenseLines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    BankTransactionId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    AccountCode = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Description = table.Column<string>(type: "varchar(250)", maxLength: 250, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    // Rows are read per transaction through the BankTransactionId index added
                    // below.
                    table.PrimaryKey("PK_BankTransactionDirectExpenseLines", x => x.Id);
                    // Cascade removes the lines with their transaction. The name ends in ~ because
                    // it is cut to MySQL's 64-character identifier limit, and later migrations
                    // must use it exactly as written.
                    table.ForeignKey(
                        name: "FK_BankTransactionDirectExpenseLines_BankTransactions_BankTrans~",
                        column: x => x.BankTransactionId,
                        principalTable: "BankTransactions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Outboxes require BankTransactionId, Status, LinesJson, Description and
            // IdempotencyKey. ExternalVou, GroupKey, ErrorMessage, SentAt and ProcessedAt are
            // optional.
            migrationBuilder.CreateTable(
                name: "IntegrationOutboxes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    BankTransactionId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Status = table.Column<int>(type: "int", nullable: false),
                    ExternalVou = table.Column<int>(type: "int", nullable: true),
                    LinesJson = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Description = table.Column<string>(type: "varchar(250)", maxLength: 250, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    IdempotencyKey = table.Column<string>(type: "varchar(100)", maxLength: 100, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    GroupKey = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    ErrorMessage = table.Column<string>(type: "varchar(500)", maxLength: 500, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    SentAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    ProcessedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    CreatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    UpdatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // IdempotencyKey is made unique below, and GroupKey gets a plain index.
                    table.PrimaryKey("PK_IntegrationOutboxes", x => x.Id);
                    // Restrict: a transaction with outbox rows cannot be deleted. Because the
                    // delete fails, the cascades to its links and direct-expense lines never run
                    // either.
                    table.ForeignKey(
                        name: "FK_IntegrationOutboxes_BankTransactions_BankTransactionId",
                        column: x => x.BankTransactionId,
                        principalTable: "BankTransactions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Each deduction belongs to one link. AccountCode and Amount are required, IncludesIgv
            // and IsCredit are required booleans, and IgvRate is a nullable decimal(9,4) holding
            // four decimals.
            migrationBuilder.CreateTable(
                name: "BankReconciliationLinkDeductions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    BankReconciliationLinkId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Description = table.Column<string>(type: "varchar(250)", maxLength: 250, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    AccountCode = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IncludesIgv = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    IsCredit = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    IgvRate = table.Column<decimal>(type: "decimal(9,4)", precision: 9, scale: 4, nullable: true)
                },
                constraints: table =>
                {
                    // Deductions have no audit columns and no key besides their Guid Id.
                    table.PrimaryKey("PK_BankReconciliationLinkDeductions", x => x.Id);
                    // Cascade deletes a link's deductions with it. The constraint name is cut with
                    // ~ to fit MySQL's 64-character identifier limit.
                    table.ForeignKey(
                        name: "FK_BankReconciliationLinkDeductions_BankReconciliationLinks_Ban~",
                        column: x => x.BankReconciliationLinkId,
                        principalTable: "BankReconciliationLinks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // The seed goes in after every table exists and before indexes. It writes Id 1
            // explicitly into the identity column, and MySQL keeps later auto-increment values
            // above it. ExchangeRateSource is seeded as null.
            migrationBuilder.InsertData(
                table: "Settings",
                columns: new[] { "Id", "BaseCurrency", "CurrentFiscalYear", "ExchangeRateSource", "HiddenModuleKeys" },
                values: new object[] { 1, "PEN", 2026, null, "" });

            // Each foreign-key column gets a named index in this block. This index on SharedRuleId
            // is not unique, so several rules may carry the same shared id.
            migrationBuilder.CreateIndex(
                name: "IX_AccountingRules_SharedRuleId",
                table: "AccountingRules",
                column: "SharedRuleId");

            // This composite index is not unique, so duplicate (SupplierCode, ChartAccountCode,
            // DocumentNumber) rows are accepted. The column order lets queries filtering on
            // SupplierCode alone, or SupplierCode plus ChartAccountCode, use it as a prefix.
            migrationBuilder.CreateIndex(
                name: "IX_AccountsPayable_SupplierCode_ChartAccountCode_DocumentNumber",
                table: "AccountsPayable",
                columns: new[] { "SupplierCode", "ChartAccountCode", "DocumentNumber" });

            // Index on the nullable SupplierId foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_AccountsPayable_SupplierId",
                table: "AccountsPayable",
                column: "SupplierId");

            // Same non-unique composite as for payables, with the customer code first. The name is
            // cut with ~ to MySQL's 64-character limit.
            migrationBuilder.CreateIndex(
                name: "IX_AccountsReceivable_CustomerCode_ChartAccountCode_DocumentNum~",
                table: "AccountsReceivable",
                columns: new[] { "CustomerCode", "ChartAccountCode", "DocumentNumber" });

            // Index on the nullable CustomerId foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_AccountsReceivable_CustomerId",
                table: "AccountsReceivable",
                column: "CustomerId");

            // Index on BankAccounts.BankId, the column the Restrict check against Banks reads.
            migrationBuilder.CreateIndex(
                name: "IX_BankAccounts_BankId",
                table: "BankAccounts",
                column: "BankId");

            // Supports loading a link's deductions, as the Include in JournalPreparationService
            // does.
            migrationBuilder.CreateIndex(
                name: "IX_BankReconciliationLinkDeductions_BankReconciliationLinkId",
                table: "BankReconciliationLinkDeductions",
                column: "BankReconciliationLinkId");

            // Supports the per-transaction link query in JournalPreparationService.
            migrationBuilder.CreateIndex(
                name: "IX_BankReconciliationLinks_BankTransactionId",
                table: "BankReconciliationLinks",
                column: "BankTransactionId");

            // TargetType leads this composite, so a query on DocumentId alone cannot use it as a
            // prefix. Lookups from a document back to its links should filter on both columns.
            migrationBuilder.CreateIndex(
                name: "IX_BankReconciliationLinks_TargetType_DocumentId",
                table: "BankReconciliationLinks",
                columns: new[] { "TargetType", "DocumentId" });

            // Supports the per-transaction direct-expense query in JournalPreparationService.
            migrationBuilder.CreateIndex(
                name: "IX_BankTransactionDirectExpenseLines_BankTransactionId",
                table: "BankTransactionDirectExpenseLines",
                column: "BankTransactionId");

            // Index on the required account foreign key of transactions.
            migrationBuilder.CreateIndex(
                name: "IX_BankTransactions_BankAccountId",
                table: "BankTransactions",
                column: "BankAccountId");

            // Index on the required batch foreign key of transactions.
            migrationBuilder.CreateIndex(
                name: "IX_BankTransactions_ImportBatchId",
                table: "BankTransactions",
                column: "ImportBatchId");

            // Unique: inserting a second chart account with an existing Code fails.
            migrationBuilder.CreateIndex(
                name: "IX_ChartOfAccounts_Code",
                table: "ChartOfAccounts",
                column: "Code",
                unique: true);

            // Not unique, unlike the chart and origin codes.
            migrationBuilder.CreateIndex(
                name: "IX_Customers_Code",
                table: "Customers",
                column: "Code");

            // Unique: each origin code can appear only once.
            migrationBuilder.CreateIndex(
                name: "IX_FenrinoOrigenes_Code",
                table: "FenrinoOrigenes",
                column: "Code",
                unique: true);

            // Unique pair: the same FileHash cannot be stored twice for one bank account.
            // BankAccountId leads, so this index also serves that foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_ImportBatches_BankAccountId_FileHash",
                table: "ImportBatches",
                columns: new[] { "BankAccountId", "FileHash" },
                unique: true);

            // Unique: a second configuration with the same SystemKey fails on insert.
            migrationBuilder.CreateIndex(
                name: "IX_IntegrationConfigurations_SystemKey",
                table: "IntegrationConfigurations",
                column: "SystemKey",
                unique: true);

            // Index on the outbox's required transaction foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_IntegrationOutboxes_BankTransactionId",
                table: "IntegrationOutboxes",
                column: "BankTransactionId");

            // GroupKey is nullable, so many rows may share null here, and the index is not unique.
            migrationBuilder.CreateIndex(
                name: "IX_IntegrationOutboxes_GroupKey",
                table: "IntegrationOutboxes",
                column: "GroupKey");

            // Unique: an outbox row whose IdempotencyKey already exists is rejected by the
            // database.
            migrationBuilder.CreateIndex(
                name: "IX_IntegrationOutboxes_IdempotencyKey",
                table: "IntegrationOutboxes",
                column: "IdempotencyKey",
                unique: true);

            // Not unique; several accounting accounts per party are allowed.
            migrationBuilder.CreateIndex(
                name: "IX_PartyAccountingAccounts_PartyCode",
                table: "PartyAccountingAccounts",
                column: "PartyCode");

            // Not unique; several bank accounts per party are allowed.
            migrationBuilder.CreateIndex(
                name: "IX_PartyBankAccounts_PartyCode",
                table: "PartyBankAccounts",
                column: "PartyCode");

            // Unique: at most one tax profile per PartyCode.
            migrationBuilder.CreateIndex(
                name: "IX_PartyTaxProfiles_PartyCode",
                table: "PartyTaxProfiles",
                column: "PartyCode",
                unique: true);

            // Not unique, matching Customers.Code.
            migrationBuilder.CreateIndex(
                name: "IX_Suppliers_Code",
                table: "Suppliers",
                column: "Code");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops each table only after every table that references it, because MySQL
            // refuses to drop a table another table still points to. Dropping also removes all
            // data, including the Settings seed row.
            migrationBuilder.DropTable(
                name: "AccountingRules");

            // Payables go before Suppliers, which they reference.
            migrationBuilder.DropTable(
                name: "AccountsPayable");

            // Receivables go before Customers, which they reference.
            migrationBuilder.DropTable(
                name: "AccountsReceivable");

            // Deductions go before BankReconciliationLinks, which their foreign key points to.
            migrationBuilder.DropTable(
                name: "BankReconciliationLinkDeductions");

            // Direct-expense lines go before BankTransactions.
            migrationBuilder.DropTable(
                name: "BankTransactionDirectExpenseLines");

            // These tables have no foreign keys, so their drop position is free.
            migrationBuilder.DropTable(
                name: "ChartOfAccounts");

            migrationBuilder.DropTable(
                name: "FenrinoOrigenes");

            migrationBuilder.DropTable(
                name: "IntegrationConfigurations");

            // Outboxes go well before BankTransactions, whose rows they reference.
            migrationBuilder.DropTable(
                name: "IntegrationOutboxes");

            migrationBuilder.DropTable(
                name: "PartyAccountingAccounts");

            migrationBuilder.DropTable(
                name: "PartyBankAccounts");

            migrationBuilder.DropTable(
                name: "PartyTaxProfiles");

            migrationBuilder.DropTable(
                name: "Settings");

            // Tombstones have no foreign keys.
            migrationBuilder.DropTable(
                name: "SharedRuleTombstones");

            // Suppliers are dropped only after AccountsPayable is gone.
            migrationBuilder.DropTable(
                name: "Suppliers");

            // Customers are dropped only after AccountsReceivable is gone.
            migrationBuilder.DropTable(
                name: "Customers");

            // Links go after their deductions and before the transactions they reference.
            migrationBuilder.DropTable(
                name: "BankReconciliationLinks");

            // Transactions go once links, direct-expense lines and outboxes are gone.
            migrationBuilder.DropTable(
                name: "BankTransactions");

            // Batches go after the transactions that referenced them.
            migrationBuilder.DropTable(
                name: "ImportBatches");

            // Accounts go after both batches and transactions.
            migrationBuilder.DropTable(
                name: "BankAccounts");

            // Banks are the root of the chain and go last.
            migrationBuilder.DropTable(
                name: "Banks");
        }
    }
}
