/*
 * Builds the company database schema for SQL Server through Entity Framework Core migrations. Up
 * creates sixteen tables, seeds one Settings row and then adds indexes, and Down drops the same
 * sixteen tables. Tables with no foreign keys are created first. Dependents follow once their
 * principals exist: Banks before BankAccounts, BankAccounts before ImportBatches, both before
 * BankTransactions, which precedes BankReconciliationLinks, IntegrationOutboxes and finally
 * BankReconciliationLinkDeductions. Down reverses that dependency order, so no table is dropped
 * while a foreign key from another table still points at it. Several code columns link tables by
 * value only, with no database constraint.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Solvedex.Persistence.Migrations.SqlServer.Company.Migrations
{
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No foreign key or secondary index is declared here. AccountCode is not checked
            // against ChartOfAccounts.Code, and DescriptionContains and Priority are plain values,
            // so any matching or ordering by them happens outside the database. FlujoEfectivoCode
            // and MedioPagoCode are optional and capped at 4 and 3 characters, so longer codes are
            // rejected by SQL Server on insert.
            migrationBuilder.CreateTable(
                name: "AccountingRules",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: false),
                    DescriptionContains = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: false),
                    AccountCode = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    Priority = table.Column<int>(type: "int", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    FlujoEfectivoCode = table.Column<string>(type: "nvarchar(4)", maxLength: 4, nullable: true),
                    MedioPagoCode = table.Column<string>(type: "nvarchar(3)", maxLength: 3, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UpdatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // The Guid key has no database default, so every insert must supply the Id
                    // value itself.
                    table.PrimaryKey("PK_AccountingRules", x => x.Id);
                });

            // A principal table with no foreign keys of its own. It must exist before
            // BankAccounts, whose BankId references it. Ruc is optional and capped at 11
            // characters. No index makes Name, ShortCode or Ruc unique, so the schema allows
            // duplicate banks.
            migrationBuilder.CreateTable(
                name: "Banks",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: false),
                    ShortCode = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    Ruc = table.Column<string>(type: "nvarchar(11)", maxLength: 11, nullable: true),
                    LegalName = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UpdatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // BankAccounts uses Restrict on this key, so a bank that still has any account
                    // row cannot be deleted.
                    table.PrimaryKey("PK_Banks", x => x.Id);
                });

            // ParentCode stores another account's Code rather than its Id and has no foreign key.
            // The hierarchy is therefore kept by value, and the database accepts a parent code
            // with no matching row. Code is limited to 20 characters, the same width as ParentCode
            // and every ChartAccountCode column in this migration. Name is nvarchar(max). The
            // Fenrino columns are optional codes of 5 or 20 characters.
            migrationBuilder.CreateTable(
                name: "ChartOfAccounts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Code = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ParentCode = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    Nature = table.Column<int>(type: "int", nullable: false),
                    Source = table.Column<int>(type: "int", nullable: false),
                    PermiteMovimientos = table.Column<bool>(type: "bit", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    ExternalId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LastSyncedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    FenrinoLevelCode = table.Column<string>(type: "nvarchar(5)", maxLength: 5, nullable: true),
                    FenrinoTypeCode = table.Column<string>(type: "nvarchar(5)", maxLength: 5, nullable: true),
                    FenrinoColumnECode = table.Column<string>(type: "nvarchar(5)", maxLength: 5, nullable: true),
                    FenrinoAmarreDebeCode = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    FenrinoAmarreHaberCode = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    FenrinoBComp = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    FenrinoAmeCode = table.Column<string>(type: "nvarchar(5)", maxLength: 5, nullable: true),
                    FenrinoCuentaE = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    TipoCuenta = table.Column<int>(type: "int", nullable: false),
                    Presentacion = table.Column<int>(type: "int", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UpdatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // Other tables store Code, not this Guid. The unique index on Code created
                    // later is what keeps those text references pointing at one row each.
                    table.PrimaryKey("PK_ChartOfAccounts", x => x.Id);
                });

            // Same columns as Suppliers. Code is limited to 20 characters, matching CustomerCode
            // in AccountsReceivable. NameEditedManually is a required flag stored next to Source
            // and LastSyncedAt; the schema does not tie these columns together.
            migrationBuilder.CreateTable(
                name: "Customers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Code = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    Source = table.Column<int>(type: "int", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    NameEditedManually = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UpdatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // AccountsReceivable.CustomerId points here with Restrict. A customer
                    // referenced by any receivable cannot be deleted until those rows are removed
                    // or their CustomerId is set to null.
                    table.PrimaryKey("PK_Customers", x => x.Id);
                });

            // Code is capped at 10 characters, the same width as BankAccounts.FenrinoOrigenCode.
            // No foreign key joins the two, so a bank account can hold a code that has no row
            // here. The unique index on Code added later allows each code at most once.
            migrationBuilder.CreateTable(
                name: "FenrinoOrigenes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Code = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: false),
                    Description = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UpdatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // No foreign key in this migration references this Guid key.
                    table.PrimaryKey("PK_FenrinoOrigenes", x => x.Id);
                });

            // Holds connection and credential settings. The unique index on SystemKey allows only
            // one row per SystemKey value, so inserting a second row for the same value fails
            // instead of adding a row. CredentialKey is the only required text column. Host, Port,
            // database, file path, network, portal and API fields are all optional.
            migrationBuilder.CreateTable(
                name: "IntegrationConfigurations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    SystemKey = table.Column<int>(type: "int", nullable: false),
                    IsEnabled = table.Column<bool>(type: "bit", nullable: false),
                    AccountingSystem = table.Column<int>(type: "int", nullable: false),
                    DatabaseType = table.Column<int>(type: "int", nullable: true),
                    Host = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    Port = table.Column<int>(type: "int", nullable: true),
                    DatabaseName = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    DatabaseUsername = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    FilePath = table.Column<string>(type: "nvarchar(400)", maxLength: 400, nullable: true),
                    NetworkUsername = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    NetworkPasswordProtected = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    Ruc = table.Column<string>(type: "nvarchar(11)", maxLength: 11, nullable: true),
                    PortalUsername = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    ApiEndpoint = table.Column<string>(type: "nvarchar(400)", maxLength: 400, nullable: true),
                    CredentialKey = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: false),
                    LastTestedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    LastTestSucceeded = table.Column<bool>(type: "bit", nullable: true),
                    LastTestMessage = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UpdatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // The Guid is the row identity, while SystemKey is the value kept unique by
                    // its index.
                    table.PrimaryKey("PK_IntegrationConfigurations", x => x.Id);
                });

            // Settings is the only table here with an int identity key (seed 1, step 1). Like
            // BankReconciliationLinkDeductions, it has no audit columns. BaseCurrency and
            // HiddenModuleKeys are required, so every insert must supply both. ExchangeRateSource
            // is optional and capped at 20 characters.
            migrationBuilder.CreateTable(
                name: "Settings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    CurrentFiscalYear = table.Column<int>(type: "int", nullable: false),
                    BaseCurrency = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ExchangeRateSource = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    HiddenModuleKeys = table.Column<string>(type: "nvarchar(max)", nullable: false)
                },
                constraints: table =>
                {
                    // The seed step after table creation inserts Id 1 explicitly into this
                    // identity column.
                    table.PrimaryKey("PK_Settings", x => x.Id);
                });

            // Same shape as Customers. AccountsPayable references it through the nullable
            // SupplierId and also stores its own SupplierCode and SupplierName, so a payable keeps
            // its supplier text even when SupplierId is null.
            migrationBuilder.CreateTable(
                name: "Suppliers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Code = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    Source = table.Column<int>(type: "int", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    NameEditedManually = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UpdatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // Restrict on FK_AccountsPayable_Suppliers_SupplierId blocks deleting any
                    // supplier that a payable still points to.
                    table.PrimaryKey("PK_Suppliers", x => x.Id);
                });

            // Created after Banks because BankId is a required foreign key to it. Currency is a
            // 3-character code. ChartAccountCode and FenrinoOrigenCode hold codes by value, with
            // no constraint to ChartOfAccounts or FenrinoOrigenes. AccountNumber and Alias are
            // required, and Cci is optional and limited to 20 characters. No index makes
            // AccountNumber unique.
            migrationBuilder.CreateTable(
                name: "BankAccounts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    BankId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    AccountNumber = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    Cci = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    Alias = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: false),
                    Currency = table.Column<string>(type: "nvarchar(3)", maxLength: 3, nullable: false),
                    AccountType = table.Column<int>(type: "int", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    ChartAccountCode = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    FenrinoOrigenCode = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UpdatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // ImportBatches and BankTransactions both reference this key with Restrict, so
                    // an account with imported data cannot be deleted.
                    table.PrimaryKey("PK_BankAccounts", x => x.Id);
                    // Restrict means deleting a bank fails while any account still names it; those
                    // accounts must be removed or moved to another bank first. BankId is not
                    // nullable, so every account belongs to exactly one bank.
                    table.ForeignKey(
                        name: "FK_BankAccounts_Banks_BankId",
                        column: x => x.BankId,
                        principalTable: "Banks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // CustomerId is nullable, so a receivable can be stored without a matching Customers
            // row. CustomerCode and CustomerName are required and keep the row readable either
            // way. Balance is required, while Amount may be null. decimal(18,2) holds 16 integer
            // digits and 2 decimals, so the largest value is 9999999999999999.99. CurrencyCode is
            // limited to 2 characters, narrower than the 3-character Currency columns of the bank
            // tables.
            migrationBuilder.CreateTable(
                name: "AccountsReceivable",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CustomerId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CustomerCode = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    CustomerName = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    DocumentTypeCode = table.Column<string>(type: "nvarchar(5)", maxLength: 5, nullable: false),
                    DocumentNumber = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                    IssueDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    DueDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    Balance = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    CurrencyCode = table.Column<string>(type: "nvarchar(2)", maxLength: 2, nullable: true),
                    ChartAccountCode = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    ExternalId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Source = table.Column<int>(type: "int", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    VoucherNumber = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    VoucherDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Glosa = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: true),
                    GlosaEditedManually = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UpdatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // No foreign key in this migration points at this key.
                    // BankReconciliationLinks.DocumentId is an unconstrained Guid, so deleting a
                    // receivable is never blocked or cascaded by the database.
                    table.PrimaryKey("PK_AccountsReceivable", x => x.Id);
                    // Restrict on a nullable column: rows with a null CustomerId are unaffected. A
                    // non-null value must match an existing customer and prevents that customer
                    // from being deleted.
                    table.ForeignKey(
                        name: "FK_AccountsReceivable_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Every column, width and precision matches AccountsReceivable, with Supplier in place
            // of Customer. ExternalId is nvarchar(max), which SQL Server cannot use as an index
            // key column, so matching by ExternalId reads the table.
            migrationBuilder.CreateTable(
                name: "AccountsPayable",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    SupplierId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    SupplierCode = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    SupplierName = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    DocumentTypeCode = table.Column<string>(type: "nvarchar(5)", maxLength: 5, nullable: false),
                    DocumentNumber = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                    IssueDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    DueDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    Balance = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    CurrencyCode = table.Column<string>(type: "nvarchar(2)", maxLength: 2, nullable: true),
                    ChartAccountCode = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    ExternalId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Source = table.Column<int>(type: "int", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    VoucherNumber = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    VoucherDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Glosa = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: true),
                    GlosaEditedManually = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UpdatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // As with receivables, no foreign key targets this key.
                    table.PrimaryKey("PK_AccountsPayable", x => x.Id);
                    // Deleting a supplier with linked payables fails. Setting SupplierId to null
                    // on those payables first lets the delete succeed, since the column is
                    // nullable.
                    table.ForeignKey(
                        name: "FK_AccountsPayable_Suppliers_SupplierId",
                        column: x => x.SupplierId,
                        principalTable: "Suppliers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // One row per file import into a bank account. RowCount, ImportedCount and
            // SkippedCount are separate required ints, and the schema does not check that the last
            // two add up to the first. The unique index on (BankAccountId, FileHash) added later
            // rejects a second batch with the same hash for the same account. The same hash under
            // a different account is accepted.
            migrationBuilder.CreateTable(
                name: "ImportBatches",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    BankAccountId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    FileName = table.Column<string>(type: "nvarchar(260)", maxLength: 260, nullable: false),
                    FileHash = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    RowCount = table.Column<int>(type: "int", nullable: false),
                    ImportedCount = table.Column<int>(type: "int", nullable: false),
                    SkippedCount = table.Column<int>(type: "int", nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false),
                    ErrorMessage = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UpdatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // BankTransactions.ImportBatchId is required and uses Restrict, so a batch
                    // that produced any transaction cannot be deleted while those rows exist.
                    table.PrimaryKey("PK_ImportBatches", x => x.Id);
                    // Restrict on BankAccountId: a bank account with import batches cannot be
                    // deleted until its batches, and the transactions under them, are removed
                    // first.
                    table.ForeignKey(
                        name: "FK_ImportBatches_BankAccounts_BankAccountId",
                        column: x => x.BankAccountId,
                        principalTable: "BankAccounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each row needs both an account and an import batch, so no transaction exists outside
            // a batch. Debit, Credit and Amount are separate required decimal(18,2) columns that
            // the schema does not relate; Balance and SourceRow may be null. ManualExchangeRate is
            // decimal(18,7), so a value such as 3.7512345 keeps all seven fractional digits, with
            // up to 11 digits before the point. DirectExpenseRuleId and AnalysisDocumentId are
            // Guids with no foreign keys. FlujoEfectivoCode and MedioPagoCode are nvarchar(max)
            // here, while AccountingRules caps them at 4 and 3 characters.
            migrationBuilder.CreateTable(
                name: "BankTransactions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    BankAccountId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ImportBatchId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    TransactionDate = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ValueDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Description = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                    Reference = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    DocumentNumber = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    Debit = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Credit = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Balance = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    Currency = table.Column<string>(type: "nvarchar(3)", maxLength: 3, nullable: false),
                    SourceFile = table.Column<string>(type: "nvarchar(260)", maxLength: 260, nullable: false),
                    SourceRow = table.Column<int>(type: "int", nullable: true),
                    ItfAmount = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    Status = table.Column<int>(type: "int", nullable: false),
                    DirectExpenseAccountCode = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    DirectExpensePartyCode = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    DirectExpensePartyName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    DirectExpenseDocumentTypeCode = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    DirectExpenseDocumentNumber = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    DirectExpenseRuleId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    DirectExpenseRuleName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    FlujoEfectivoCode = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    MedioPagoCode = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ManualExchangeRate = table.Column<decimal>(type: "decimal(18,7)", precision: 18, scale: 7, nullable: true),
                    ManualGlosa = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    AnalyzedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    AnalysisDocumentId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    AnalysisTargetType = table.Column<int>(type: "int", nullable: true),
                    AnalysisAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    AnalysisSummary = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UpdatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // Two tables reference this key with different rules. Deleting a transaction
                    // removes its links and their deductions by cascade, but fails if any
                    // IntegrationOutboxes row points to it.
                    table.PrimaryKey("PK_BankTransactions", x => x.Id);
                    // Restrict on BankAccountId blocks deleting an account that still has
                    // transactions.
                    table.ForeignKey(
                        name: "FK_BankTransactions_BankAccounts_BankAccountId",
                        column: x => x.BankAccountId,
                        principalTable: "BankAccounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Transactions also restrict their batch. The transaction's BankAccountId and
                    // its batch's BankAccountId are separate columns, so the schema does not force
                    // them to name the same account.
                    table.ForeignKey(
                        name: "FK_BankTransactions_ImportBatches_ImportBatchId",
                        column: x => x.ImportBatchId,
                        principalTable: "ImportBatches",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each link ties one bank transaction to a document identified by TargetType and
            // DocumentId. DocumentId is a required Guid with no foreign key, so the database
            // neither checks it nor reacts when that document is deleted. Amount is required per
            // link, but nothing here limits the total across a transaction's links.
            // BankTransactionId is indexed without uniqueness, so one transaction may have several
            // links.
            migrationBuilder.CreateTable(
                name: "BankReconciliationLinks",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    BankTransactionId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    TargetType = table.Column<int>(type: "int", nullable: false),
                    DocumentId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Notes = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UpdatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // BankReconciliationLinkDeductions cascades from this key, so removing a link
                    // also removes its deductions.
                    table.PrimaryKey("PK_BankReconciliationLinks", x => x.Id);
                    // Cascade: deleting a bank transaction deletes all of its links, and through
                    // the deduction cascade all of their deductions. This and the deduction
                    // foreign key are the only cascading deletes in this migration.
                    table.ForeignKey(
                        name: "FK_BankReconciliationLinks_BankTransactions_BankTransactionId",
                        column: x => x.BankTransactionId,
                        principalTable: "BankTransactions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Rows per bank transaction where LinesJson, Description and IdempotencyKey are
            // required. ExternalVou, ErrorMessage, SentAt and ProcessedAt are nullable.
            // IdempotencyKey is capped at 100 characters, and its unique index makes an insert
            // that reuses a key raise a constraint error instead of creating a duplicate row.
            migrationBuilder.CreateTable(
                name: "IntegrationOutboxes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    BankTransactionId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false),
                    ExternalVou = table.Column<int>(type: "int", nullable: true),
                    LinesJson = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Description = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: false),
                    IdempotencyKey = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    ErrorMessage = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    SentAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ProcessedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UpdatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // No table references this key, so outbox rows can be deleted without
                    // constraint. The restriction runs only from the outbox to its transaction.
                    table.PrimaryKey("PK_IntegrationOutboxes", x => x.Id);
                    // Restrict here, unlike the cascade on links: a transaction with any outbox
                    // row cannot be deleted until those rows are removed. The BankTransactionId
                    // index is not unique, so one transaction may have several outbox rows.
                    table.ForeignKey(
                        name: "FK_IntegrationOutboxes_BankTransactions_BankTransactionId",
                        column: x => x.BankTransactionId,
                        principalTable: "BankTransactions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Created last because it references BankReconciliationLinks, and it has no audit
            // columns. AccountCode is required and 20 characters wide like ChartOfAccounts.Code,
            // but it is not constrained to that table. IgvRate is decimal(9,4), with five digits
            // before the point and four after, so 12.3456 fits and 123456 overflows. The schema
            // does not require IgvRate when IncludesIgv is true.
            migrationBuilder.CreateTable(
                name: "BankReconciliationLinkDeductions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    BankReconciliationLinkId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Description = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: true),
                    AccountCode = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IncludesIgv = table.Column<bool>(type: "bit", nullable: false),
                    IsCredit = table.Column<bool>(type: "bit", nullable: false),
                    IgvRate = table.Column<decimal>(type: "decimal(9,4)", precision: 9, scale: 4, nullable: true)
                },
                constraints: table =>
                {
                    // Nothing references this key, so these rows are the end of the cascade chain
                    // that starts at BankTransactions.
                    table.PrimaryKey("PK_BankReconciliationLinkDeductions", x => x.Id);
                    // Cascade: removing a link removes every deduction under it, whether the link
                    // is deleted directly or through its bank transaction.
                    table.ForeignKey(
                        name: "FK_BankReconciliationLinkDeductions_BankReconciliationLinks_BankReconciliationLinkId",
                        column: x => x.BankReconciliationLinkId,
                        principalTable: "BankReconciliationLinks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Seeds one settings row with an explicit Id of 1. Because Id is an identity column,
            // SQL Server accepts an explicit value only while IDENTITY_INSERT is on, which the EF
            // Core SQL Server provider enables around this insert. Values are matched by position
            // to the columns array rather than the table's column order, so reordering one array
            // without the other writes values into the wrong columns. ExchangeRateSource is left
            // null.
            migrationBuilder.InsertData(
                table: "Settings",
                columns: new[] { "Id", "BaseCurrency", "CurrentFiscalYear", "ExchangeRateSource", "HiddenModuleKeys" },
                columnTypes: new[] { "int", "nvarchar(max)", "int", "nvarchar(20)", "nvarchar(max)" },
                values: new object[] { 1, "PEN", 2026, null, "" });

            // Non-unique composite index with SupplierCode first, so it can serve lookups by
            // supplier code alone or by code, account and document number together. Two payables
            // with the same three values can coexist.
            migrationBuilder.CreateIndex(
                name: "IX_AccountsPayable_SupplierCode_ChartAccountCode_DocumentNumber",
                table: "AccountsPayable",
                columns: new[] { "SupplierCode", "ChartAccountCode", "DocumentNumber" });

            // Indexes the foreign key column, so lookups by SupplierId and the Restrict check when
            // a supplier is deleted can use an index instead of scanning payables.
            migrationBuilder.CreateIndex(
                name: "IX_AccountsPayable_SupplierId",
                table: "AccountsPayable",
                column: "SupplierId");

            // Same layout as the payable index: duplicates are allowed, and rows with a null
            // ChartAccountCode are still included in the index.
            migrationBuilder.CreateIndex(
                name: "IX_AccountsReceivable_CustomerCode_ChartAccountCode_DocumentNumber",
                table: "AccountsReceivable",
                columns: new[] { "CustomerCode", "ChartAccountCode", "DocumentNumber" });

            // Indexes the nullable CustomerId. A non-filtered SQL Server index also stores null
            // keys, so unlinked receivables stay in it.
            migrationBuilder.CreateIndex(
                name: "IX_AccountsReceivable_CustomerId",
                table: "AccountsReceivable",
                column: "CustomerId");

            // Serves finding a bank's accounts and the Restrict check when a bank is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_BankAccounts_BankId",
                table: "BankAccounts",
                column: "BankId");

            // Lets the cascade from a link find its deductions through an index.
            migrationBuilder.CreateIndex(
                name: "IX_BankReconciliationLinkDeductions_BankReconciliationLinkId",
                table: "BankReconciliationLinkDeductions",
                column: "BankReconciliationLinkId");

            // Serves both listing a transaction's links and the cascade delete from
            // BankTransactions.
            migrationBuilder.CreateIndex(
                name: "IX_BankReconciliationLinks_BankTransactionId",
                table: "BankReconciliationLinks",
                column: "BankTransactionId");

            // TargetType comes first, so the index finds all links for a given document and,
            // through its leftmost column, all links of one target type. It is non-unique, so a
            // document can be linked from several transactions.
            migrationBuilder.CreateIndex(
                name: "IX_BankReconciliationLinks_TargetType_DocumentId",
                table: "BankReconciliationLinks",
                columns: new[] { "TargetType", "DocumentId" });

            // Serves the Restrict check from BankAccounts and lookups of an account's
            // transactions.
            migrationBuilder.CreateIndex(
                name: "IX_BankTransactions_BankAccountId",
                table: "BankTransactions",
                column: "BankAccountId");

            // Serves the Restrict check when a batch is deleted and listing the transactions a
            // batch produced.
            migrationBuilder.CreateIndex(
                name: "IX_BankTransactions_ImportBatchId",
                table: "BankTransactions",
                column: "ImportBatchId");

            // Unique: inserting a second account with the same Code fails. This keeps ParentCode
            // and the ChartAccountCode columns resolving to at most one account each.
            migrationBuilder.CreateIndex(
                name: "IX_ChartOfAccounts_Code",
                table: "ChartOfAccounts",
                column: "Code",
                unique: true);

            // Non-unique, unlike the Code indexes on ChartOfAccounts and FenrinoOrigenes. Two
            // customers may share a Code, so a lookup by code can return more than one row.
            migrationBuilder.CreateIndex(
                name: "IX_Customers_Code",
                table: "Customers",
                column: "Code");

            // Unique, so each Code resolves to at most one row when BankAccounts.FenrinoOrigenCode
            // is matched by value.
            migrationBuilder.CreateIndex(
                name: "IX_FenrinoOrigenes_Code",
                table: "FenrinoOrigenes",
                column: "Code",
                unique: true);

            // Unique pair: the same FileHash may appear under different accounts, but not twice
            // under one account. For example, rows (A, h1) and (B, h1) both insert, while a later
            // (A, h1) is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_ImportBatches_BankAccountId_FileHash",
                table: "ImportBatches",
                columns: new[] { "BankAccountId", "FileHash" },
                unique: true);

            // Unique: at most one configuration row for each SystemKey integer.
            migrationBuilder.CreateIndex(
                name: "IX_IntegrationConfigurations_SystemKey",
                table: "IntegrationConfigurations",
                column: "SystemKey",
                unique: true);

            // Non-unique, so several outbox rows may share a transaction. The index also serves
            // the Restrict check when a transaction is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_IntegrationOutboxes_BankTransactionId",
                table: "IntegrationOutboxes",
                column: "BankTransactionId");

            // Unique and on a required column, so every outbox row has a key and the database
            // raises an error on any repeated value.
            migrationBuilder.CreateIndex(
                name: "IX_IntegrationOutboxes_IdempotencyKey",
                table: "IntegrationOutboxes",
                column: "IdempotencyKey",
                unique: true);

            // Non-unique, like IX_Customers_Code, so supplier codes may repeat.
            migrationBuilder.CreateIndex(
                name: "IX_Suppliers_Code",
                table: "Suppliers",
                column: "Code");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // AccountingRules has no relations, so its position in the drop order does not matter.
            migrationBuilder.DropTable(
                name: "AccountingRules");

            // Payables must go before Suppliers, which FK_AccountsPayable_Suppliers_SupplierId
            // references.
            migrationBuilder.DropTable(
                name: "AccountsPayable");

            // Receivables must go before Customers, which their CustomerId foreign key references.
            migrationBuilder.DropTable(
                name: "AccountsReceivable");

            // Deductions are dropped first in the reconciliation chain, ahead of
            // BankReconciliationLinks, which they reference.
            migrationBuilder.DropTable(
                name: "BankReconciliationLinkDeductions");

            // ChartOfAccounts has no foreign keys in either direction, so it can be dropped at any
            // point.
            migrationBuilder.DropTable(
                name: "ChartOfAccounts");

            // Has no foreign keys, so its position is free.
            migrationBuilder.DropTable(
                name: "IntegrationConfigurations");

            // Outbox rows reference BankTransactions, so this drop must come before that table's.
            migrationBuilder.DropTable(
                name: "IntegrationOutboxes");

            // Dropping Settings also removes the seeded row, and running Up again reseeds it.
            migrationBuilder.DropTable(
                name: "Settings");

            migrationBuilder.DropTable(
                name: "FenrinoOrigenes");

            // Suppliers is dropped only after AccountsPayable, which referenced it.
            migrationBuilder.DropTable(
                name: "Suppliers");

            // Customers is dropped only after AccountsReceivable, which referenced it.
            migrationBuilder.DropTable(
                name: "Customers");

            // Links go after their deductions and before BankTransactions, which they reference.
            migrationBuilder.DropTable(
                name: "BankReconciliationLinks");

            // Dropped after links and outboxes, and before ImportBatches and BankAccounts, which
            // it references.
            migrationBuilder.DropTable(
                name: "BankTransactions");

            // Dropped after BankTransactions and before BankAccounts, which its BankAccountId
            // references.
            migrationBuilder.DropTable(
                name: "ImportBatches");

            // Dropped after batches and transactions, the two tables that referenced it, and
            // before Banks.
            migrationBuilder.DropTable(
                name: "BankAccounts");

            // Dropped last, once BankAccounts, its only dependent, is gone.
            migrationBuilder.DropTable(
                name: "Banks");
        }
    }
}
