/*
 * Maps one company's accounting and treasury database to EF Core. The model covers settings, the
 * chart of accounts, integration setups, banks and bank accounts, imported statement batches and
 * their transactions, customers, suppliers, receivables, payables and reconciliation.
 * OnModelCreating sets column sizes, decimal precision, indexes, keys and delete rules, and seeds
 * the settings row. Master rows use Restrict, so a bank, account, batch, customer or supplier that
 * still has dependents cannot be deleted. A bank transaction owns its reconciliation links, their
 * deductions and its direct expense lines by cascade. Any change to this configuration reaches the
 * database only through a new migration.
 */
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Contexto de EF Core de la base de datos de una empresa. Se construye con un
/// DbContextOptions&lt;CompanyDbContext&gt; ya preparado.
/// </summary>
public class CompanyDbContext : DbContext
{
    /// <summary>
    /// The context picks no provider or connection itself. Whoever builds the options decides which
    /// company database it opens, so the same class serves every company.
    /// </summary>
    public CompanyDbContext(DbContextOptions<CompanyDbContext> options) : base(options) { }

    /// <summary>
    /// Each set is expression-bodied over Set&lt;T&gt;() and keeps no field. Every type exposed
    /// here is also configured through Entity&lt;T&gt;() in OnModelCreating, so removing a property
    /// would remove only this query shortcut, not the table.
    /// </summary>
    public DbSet<CompanySettings> Settings => Set<CompanySettings>();
    public DbSet<ChartOfAccount> ChartOfAccounts => Set<ChartOfAccount>();
    public DbSet<IntegrationConfiguration> IntegrationConfigurations => Set<IntegrationConfiguration>();

    // Maestros de bancos, cuentas de banco y orígenes, e importación de movimientos bancarios.
    public DbSet<Bank> Banks => Set<Bank>();
    public DbSet<BankAccount> BankAccounts => Set<BankAccount>();
    public DbSet<FenrinoOrigen> FenrinoOrigenes => Set<FenrinoOrigen>();
    public DbSet<BankTransaction> BankTransactions => Set<BankTransaction>();
    /// <summary>
    /// Batches record which statement file was loaded into which bank account. The unique index
    /// further down turns a second load of the same file into a failed insert.
    /// </summary>
    public DbSet<ImportBatch> ImportBatches => Set<ImportBatch>();

    // Maestros de clientes y proveedores.
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();

    // Cuentas por cobrar y por pagar.
    public DbSet<AccountReceivable> AccountsReceivable => Set<AccountReceivable>();
    public DbSet<AccountPayable> AccountsPayable => Set<AccountPayable>();

    // Conciliación contable de banco.
    public DbSet<BankReconciliationLink> BankReconciliationLinks => Set<BankReconciliationLink>();
    /// <summary>
    /// Deductions can be queried here directly, and they are also reachable from their parent link
    /// through the Deductions collection configured at the end of OnModelCreating.
    /// </summary>
    public DbSet<BankReconciliationLinkDeduction> BankReconciliationLinkDeductions => Set<BankReconciliationLinkDeduction>();

    // Cargo bancario gastado directo: líneas hijas de una transacción bancaria.
    public DbSet<BankTransactionDirectExpenseLine> BankTransactionDirectExpenseLines => Set<BankTransactionDirectExpenseLine>();

    // Reglas contables propias.
    public DbSet<AccountingRule> AccountingRules => Set<AccountingRule>();

    // Tombstones de reglas compartidas borradas. Sin relación de navegación hacia
    // AccountingRule: la clave es el mismo SharedRuleId.
    public DbSet<SharedRuleTombstone> SharedRuleTombstones => Set<SharedRuleTombstone>();

    // Bandeja de salida de integración, ligada opcionalmente a una transacción bancaria.
    public DbSet<IntegrationOutbox> IntegrationOutboxes => Set<IntegrationOutbox>();

    // Cuentas bancarias de cada cliente o proveedor.
    public DbSet<PartyBankAccount> PartyBankAccounts => Set<PartyBankAccount>();

    // Cuentas contables asignadas a un cliente o proveedor.
    public DbSet<PartyAccountingAccount> PartyAccountingAccounts => Set<PartyAccountingAccount>();

    // Datos tributarios de un cliente o proveedor (detracción y estado/condición SUNAT).
    public DbSet<PartyTaxProfile> PartyTaxProfiles => Set<PartyTaxProfile>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Runs DbContext's own model setup first, so the explicit calls below win over anything it
        // sets.
        base.OnModelCreating(modelBuilder);

        // These limits act only on the schema that migrations create. EF Core does not check
        // string length before SaveChanges, so an over-long value shows up as a database error on
        // save. Code columns use 20 here, and the same 20 is used for ChartAccountCode and
        // AccountCode in other tables, so a code copied between them fits.
        modelBuilder.Entity<ChartOfAccount>()
            .Property(c => c.Code).HasMaxLength(20);

        modelBuilder.Entity<ChartOfAccount>()
            .Property(c => c.ParentCode).HasMaxLength(20);

        // Account codes are unique. Adding a second account with an existing code fails at
        // SaveChanges with a DbUpdateException rather than creating a duplicate. ParentCode has no
        // such index and no foreign key, so the parent is matched by code only.
        modelBuilder.Entity<ChartOfAccount>()
            .HasIndex(c => c.Code).IsUnique();

        // The Fenrino fields are stored as plain strings with the lengths given here. None of them
        // is tied by a foreign key to another table.
        modelBuilder.Entity<ChartOfAccount>()
            .Property(c => c.FenrinoLevelCode).HasMaxLength(5);

        modelBuilder.Entity<ChartOfAccount>()
            .Property(c => c.FenrinoTypeCode).HasMaxLength(5);

        modelBuilder.Entity<ChartOfAccount>()
            .Property(c => c.FenrinoColumnECode).HasMaxLength(5);

        modelBuilder.Entity<ChartOfAccount>()
            .Property(c => c.FenrinoAmarreDebeCode).HasMaxLength(20);

        modelBuilder.Entity<ChartOfAccount>()
            .Property(c => c.FenrinoAmarreHaberCode).HasMaxLength(20);

        modelBuilder.Entity<ChartOfAccount>()
            .Property(c => c.FenrinoBComp).HasMaxLength(20);

        modelBuilder.Entity<ChartOfAccount>()
            .Property(c => c.FenrinoAmeCode).HasMaxLength(5);

        modelBuilder.Entity<ChartOfAccount>()
            .Property(c => c.FenrinoCuentaE).HasMaxLength(20);

        // Only the length of the exchange rate source is fixed. Which values are valid is left to
        // the code that writes them.
        modelBuilder.Entity<CompanySettings>()
            .Property(s => s.ExchangeRateSource).HasMaxLength(20);

        // Seeds the single settings row with Id 1 so a new company database starts with a PEN base
        // currency and a fiscal year. Code that reads settings can rely on this row existing after
        // migrations run. The year is fixed: a seed read from the clock would differ from the
        // migrations' snapshot every new year, and MigrateAsync refuses a model with pending changes.
        modelBuilder.Entity<CompanySettings>().HasData(new CompanySettings { Id = 1, BaseCurrency = "PEN", CurrentFiscalYear = 2026, HiddenModuleKeys = "" });

        // IntegrationConfiguration: un registro por sistema de origen (SystemKey único).
        modelBuilder.Entity<IntegrationConfiguration>()
            .HasIndex(i => i.SystemKey).IsUnique();

        // IntegrationConfiguration columns only get sizes here. Together with the unique SystemKey
        // index above, each source system has at most one row holding its host, paths, user names
        // and endpoint.
        modelBuilder.Entity<IntegrationConfiguration>()
            .Property(i => i.Host).HasMaxLength(200);

        modelBuilder.Entity<IntegrationConfiguration>()
            .Property(i => i.DatabaseName).HasMaxLength(100);

        modelBuilder.Entity<IntegrationConfiguration>()
            .Property(i => i.DatabaseUsername).HasMaxLength(100);

        modelBuilder.Entity<IntegrationConfiguration>()
            .Property(i => i.FilePath).HasMaxLength(400);

        modelBuilder.Entity<IntegrationConfiguration>()
            .Property(i => i.NetworkUsername).HasMaxLength(200);

        modelBuilder.Entity<IntegrationConfiguration>()
            .Property(i => i.NetworkPasswordProtected).HasMaxLength(500);

        // Eleven characters, the same size as Bank.Ruc, so a value taken from one table fits the
        // other.
        modelBuilder.Entity<IntegrationConfiguration>()
            .Property(i => i.Ruc).HasMaxLength(11);

        modelBuilder.Entity<IntegrationConfiguration>()
            .Property(i => i.PortalUsername).HasMaxLength(100);

        modelBuilder.Entity<IntegrationConfiguration>()
            .Property(i => i.ApiEndpoint).HasMaxLength(400);

        modelBuilder.Entity<IntegrationConfiguration>()
            .Property(i => i.CredentialKey).HasMaxLength(150);

        modelBuilder.Entity<IntegrationConfiguration>()
            .Property(i => i.LastTestMessage).HasMaxLength(500);

        // Maestros de tesorería: bancos, cuentas de banco y orígenes.
        modelBuilder.Entity<Bank>()
            .Property(b => b.Name).HasMaxLength(150);

        // ShortCode has the same length as AccountingRule.BankShortCode, but no index or foreign
        // key joins the two.
        modelBuilder.Entity<Bank>()
            .Property(b => b.ShortCode).HasMaxLength(20);

        modelBuilder.Entity<Bank>()
            .Property(b => b.Ruc).HasMaxLength(11);

        modelBuilder.Entity<Bank>()
            .Property(b => b.LegalName).HasMaxLength(200);

        modelBuilder.Entity<BankAccount>()
            .Property(a => a.AccountNumber).HasMaxLength(50);

        modelBuilder.Entity<BankAccount>()
            .Property(a => a.Cci).HasMaxLength(20);

        modelBuilder.Entity<BankAccount>()
            .Property(a => a.Alias).HasMaxLength(150);

        modelBuilder.Entity<BankAccount>()
            .Property(a => a.Currency).HasMaxLength(3);

        modelBuilder.Entity<BankAccount>()
            .Property(a => a.FenrinoOrigenCode).HasMaxLength(10);

        // BankAccount reaches Bank only through BankId, with no navigation on either side.
        // Restrict makes deleting a bank that still has accounts fail, so the accounts must be
        // moved or removed first.
        modelBuilder.Entity<BankAccount>()
            .HasOne<Bank>()
            .WithMany()
            .HasForeignKey(a => a.BankId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<FenrinoOrigen>()
            .Property(o => o.Code).HasMaxLength(10);

        modelBuilder.Entity<FenrinoOrigen>()
            .Property(o => o.Description).HasMaxLength(150);

        // Origin codes are unique, while BankAccount.FenrinoOrigenCode uses the same length of 10
        // but has no foreign key to this table.
        modelBuilder.Entity<FenrinoOrigen>()
            .HasIndex(o => o.Code).IsUnique();

        // ChartAccountCode is sized like ChartOfAccount.Code but has no foreign key. An account
        // can keep a code that no longer exists in the chart.
        modelBuilder.Entity<BankAccount>()
            .Property(a => a.ChartAccountCode).HasMaxLength(20);

        // Reglas contables propias.
        modelBuilder.Entity<AccountingRule>()
            .Property(r => r.Name).HasMaxLength(150);

        modelBuilder.Entity<AccountingRule>()
            .Property(r => r.DescriptionContains).HasMaxLength(150);

        modelBuilder.Entity<AccountingRule>()
            .Property(r => r.AccountCode).HasMaxLength(20);

        modelBuilder.Entity<AccountingRule>()
            .Property(r => r.FlujoEfectivoCode).HasMaxLength(4);

        modelBuilder.Entity<AccountingRule>()
            .Property(r => r.MedioPagoCode).HasMaxLength(3);

        modelBuilder.Entity<AccountingRule>()
            .Property(r => r.BankShortCode).HasMaxLength(20);

        // The index is not unique, so several rules may share a SharedRuleId. It speeds up finding
        // the local rules that come from one shared rule.
        modelBuilder.Entity<AccountingRule>()
            .HasIndex(r => r.SharedRuleId);

        // Tombstones de reglas compartidas: la clave es el SharedRuleId de la regla, sin
        // generación de valor.
        modelBuilder.Entity<SharedRuleTombstone>().HasKey(t => t.SharedRuleId);
        // With no value generation, the caller must set SharedRuleId before saving. A second
        // tombstone for the same id breaks the primary key instead of getting a new one.
        modelBuilder.Entity<SharedRuleTombstone>().Property(t => t.SharedRuleId).ValueGeneratedNever();
        modelBuilder.Entity<SharedRuleTombstone>().Property(t => t.RuleName).HasMaxLength(150);

        // Bandeja de salida: agrupación e idempotencia de la carga.
        modelBuilder.Entity<IntegrationOutbox>().Property(o => o.Description).HasMaxLength(250);
        modelBuilder.Entity<IntegrationOutbox>().Property(o => o.IdempotencyKey).HasMaxLength(100);
        modelBuilder.Entity<IntegrationOutbox>().Property(o => o.ErrorMessage).HasMaxLength(500);
        // The unique IdempotencyKey makes a repeated enqueue of the same payload fail at
        // SaveChanges, so one logical upload cannot be stored twice. GroupKey and
        // BankTransactionId are indexed without uniqueness, so many rows can share a group or a
        // transaction.
        modelBuilder.Entity<IntegrationOutbox>().HasIndex(o => o.IdempotencyKey).IsUnique();
        modelBuilder.Entity<IntegrationOutbox>().HasIndex(o => o.GroupKey);
        modelBuilder.Entity<IntegrationOutbox>().HasIndex(o => o.BankTransactionId);
        // Restrict here interacts with the cascades at the end of this method. A bank transaction
        // that has outbox rows cannot be deleted, even though its links and expense lines would
        // otherwise cascade with it.
        modelBuilder.Entity<IntegrationOutbox>()
            .HasOne<BankTransaction>()
            .WithMany()
            .HasForeignKey(o => o.BankTransactionId)
            .OnDelete(DeleteBehavior.Restrict);

        // Fixing the table name keeps the table as it is even if the DbSet property is renamed.
        modelBuilder.Entity<PartyBankAccount>().ToTable("PartyBankAccounts");
        modelBuilder.Entity<PartyBankAccount>().Property(a => a.PartyCode).HasMaxLength(20);
        modelBuilder.Entity<PartyBankAccount>().Property(a => a.PartyName).HasMaxLength(250);
        modelBuilder.Entity<PartyBankAccount>().Property(a => a.BankName).HasMaxLength(100);
        modelBuilder.Entity<PartyBankAccount>().Property(a => a.Currency).HasMaxLength(3);
        modelBuilder.Entity<PartyBankAccount>().Property(a => a.AccountType).HasMaxLength(30);
        modelBuilder.Entity<PartyBankAccount>().Property(a => a.AccountNumber).HasMaxLength(30);
        modelBuilder.Entity<PartyBankAccount>().Property(a => a.Cci).HasMaxLength(30);
        modelBuilder.Entity<PartyBankAccount>().Property(a => a.Notes).HasMaxLength(250);
        // PartyCode is indexed without uniqueness, so one party can have several bank accounts.
        // The same holds for PartyAccountingAccounts below.
        modelBuilder.Entity<PartyBankAccount>().HasIndex(a => a.PartyCode);

        modelBuilder.Entity<PartyAccountingAccount>().ToTable("PartyAccountingAccounts");
        modelBuilder.Entity<PartyAccountingAccount>().Property(a => a.PartyCode).HasMaxLength(20);
        modelBuilder.Entity<PartyAccountingAccount>().Property(a => a.PartyName).HasMaxLength(250);
        modelBuilder.Entity<PartyAccountingAccount>().Property(a => a.AccountCode).HasMaxLength(20);
        modelBuilder.Entity<PartyAccountingAccount>().Property(a => a.Currency).HasMaxLength(3);
        modelBuilder.Entity<PartyAccountingAccount>().Property(a => a.CostCenter).HasMaxLength(20);
        modelBuilder.Entity<PartyAccountingAccount>().Property(a => a.Notes).HasMaxLength(250);
        modelBuilder.Entity<PartyAccountingAccount>().HasIndex(a => a.PartyCode);

        modelBuilder.Entity<PartyTaxProfile>().ToTable("PartyTaxProfiles");
        modelBuilder.Entity<PartyTaxProfile>().Property(p => p.PartyCode).HasMaxLength(20);
        modelBuilder.Entity<PartyTaxProfile>().Property(p => p.PartyName).HasMaxLength(250);
        modelBuilder.Entity<PartyTaxProfile>().Property(p => p.DetraccionCode).HasMaxLength(3);
        // Precision 18,2 keeps two decimals, so a percentage such as 12.5 is stored as 12.50 and a
        // third decimal is lost.
        modelBuilder.Entity<PartyTaxProfile>().Property(p => p.DetraccionPercent).HasPrecision(18, 2);
        modelBuilder.Entity<PartyTaxProfile>().Property(p => p.DetraccionAccountNumber).HasMaxLength(30);
        modelBuilder.Entity<PartyTaxProfile>().Property(p => p.SunatState).HasMaxLength(100);
        modelBuilder.Entity<PartyTaxProfile>().Property(p => p.SunatCondition).HasMaxLength(100);
        modelBuilder.Entity<PartyTaxProfile>().Property(p => p.Notes).HasMaxLength(250);
        // Unlike the other two party tables, this index is unique. Each PartyCode has at most one
        // tax profile, and inserting a second one fails at SaveChanges.
        modelBuilder.Entity<PartyTaxProfile>().HasIndex(p => p.PartyCode).IsUnique();

        // Lotes de importación: un mismo archivo (por hash) es único por cuenta bancaria.
        modelBuilder.Entity<ImportBatch>()
            .Property(b => b.FileName).HasMaxLength(260);

        modelBuilder.Entity<ImportBatch>()
            .Property(b => b.FileHash).HasMaxLength(64);

        // The uniqueness is per pair. Loading the same file hash into account 1 and then account 2
        // succeeds, but loading it into account 1 a second time fails on insert.
        modelBuilder.Entity<ImportBatch>()
            .HasIndex(b => new { b.BankAccountId, b.FileHash }).IsUnique();

        // A bank account with import batches cannot be deleted.
        modelBuilder.Entity<ImportBatch>()
            .HasOne<BankAccount>()
            .WithMany()
            .HasForeignKey(b => b.BankAccountId)
            .OnDelete(DeleteBehavior.Restrict);

        // Movimientos bancarios importados.
        modelBuilder.Entity<BankTransaction>()
            .Property(t => t.Description).HasMaxLength(500);

        modelBuilder.Entity<BankTransaction>()
            .Property(t => t.Reference).HasMaxLength(200);

        modelBuilder.Entity<BankTransaction>()
            .Property(t => t.DocumentNumber).HasMaxLength(50);

        modelBuilder.Entity<BankTransaction>()
            .Property(t => t.Currency).HasMaxLength(3);

        modelBuilder.Entity<BankTransaction>()
            .Property(t => t.SourceFile).HasMaxLength(260);

        // 18,2 allows 16 integer digits and 2 decimals, so the largest stored amount is
        // 9999999999999999.99. Debit, Credit, Balance and AnalysisAmount use the same scale.
        modelBuilder.Entity<BankTransaction>()
            .Property(t => t.Amount).HasPrecision(18, 2);

        modelBuilder.Entity<BankTransaction>()
            .Property(t => t.Debit).HasPrecision(18, 2);

        modelBuilder.Entity<BankTransaction>()
            .Property(t => t.Credit).HasPrecision(18, 2);

        modelBuilder.Entity<BankTransaction>()
            .Property(t => t.Balance).HasPrecision(18, 2);

        // Seven decimals are kept for a manual exchange rate. For example, 3.7512345 is stored as
        // it is, while an eighth decimal does not survive.
        modelBuilder.Entity<BankTransaction>()
            .Property(t => t.ManualExchangeRate).HasPrecision(18, 7);

        modelBuilder.Entity<BankTransaction>()
            .Property(t => t.AnalysisAmount).HasPrecision(18, 2);

        modelBuilder.Entity<BankTransaction>()
            .Property(t => t.AnalysisSummary).HasMaxLength(250);

        // Indexes the lookup of transactions by bank account, which the foreign key below also
        // uses.
        modelBuilder.Entity<BankTransaction>()
            .HasIndex(t => t.BankAccountId);

        modelBuilder.Entity<BankTransaction>()
            .HasOne<BankAccount>()
            .WithMany()
            .HasForeignKey(t => t.BankAccountId)
            .OnDelete(DeleteBehavior.Restrict);

        // Deleting an import batch fails while transactions still point at it. Those transactions
        // must be deleted first, which in turn cascades their links and lines and is blocked by
        // any outbox rows.
        modelBuilder.Entity<BankTransaction>()
            .HasOne<ImportBatch>()
            .WithMany()
            .HasForeignKey(t => t.ImportBatchId)
            .OnDelete(DeleteBehavior.Restrict);

        // Maestros de clientes y proveedores: el código se indexa sin unicidad.
        modelBuilder.Entity<Customer>()
            .Property(c => c.Code).HasMaxLength(20);

        modelBuilder.Entity<Customer>()
            .Property(c => c.Name).HasMaxLength(200);

        // Because duplicate codes are allowed, a lookup by customer code can return more than one
        // row. The same applies to suppliers.
        modelBuilder.Entity<Customer>()
            .HasIndex(c => c.Code);

        modelBuilder.Entity<Supplier>()
            .Property(s => s.Code).HasMaxLength(20);

        modelBuilder.Entity<Supplier>()
            .Property(s => s.Name).HasMaxLength(200);

        modelBuilder.Entity<Supplier>()
            .HasIndex(s => s.Code);

        // Cuentas por cobrar y por pagar.
        modelBuilder.Entity<AccountReceivable>()
            .Property(a => a.CustomerCode).HasMaxLength(20);

        modelBuilder.Entity<AccountReceivable>()
            .Property(a => a.CustomerName).HasMaxLength(200);

        modelBuilder.Entity<AccountReceivable>()
            .Property(a => a.DocumentTypeCode).HasMaxLength(5);

        modelBuilder.Entity<AccountReceivable>()
            .Property(a => a.DocumentNumber).HasMaxLength(40);

        modelBuilder.Entity<AccountReceivable>()
            .Property(a => a.VoucherNumber).HasMaxLength(20);

        modelBuilder.Entity<AccountReceivable>()
            .Property(a => a.Glosa).HasMaxLength(250);

        // CurrencyCode holds at most two characters here, unlike the three-character Currency
        // columns on bank accounts and transactions. A value such as PEN does not fit in this
        // column.
        modelBuilder.Entity<AccountReceivable>()
            .Property(a => a.CurrencyCode).HasMaxLength(2);

        modelBuilder.Entity<AccountReceivable>()
            .Property(a => a.ChartAccountCode).HasMaxLength(20);

        modelBuilder.Entity<AccountReceivable>()
            .Property(a => a.Amount).HasPrecision(18, 2);

        modelBuilder.Entity<AccountReceivable>()
            .Property(a => a.Balance).HasPrecision(18, 2);

        // A receivable references its customer both by CustomerId and by the copied CustomerCode
        // and CustomerName. Only CustomerId is enforced by the foreign key below.
        modelBuilder.Entity<AccountReceivable>()
            .HasIndex(a => a.CustomerId);

        // This composite index is not unique and serves lookups that start with the customer code.
        // A query filtering only on DocumentNumber cannot seek on it, because that column comes
        // last.
        modelBuilder.Entity<AccountReceivable>()
            .HasIndex(a => new { a.CustomerCode, a.ChartAccountCode, a.DocumentNumber });

        // A customer with receivables cannot be deleted.
        modelBuilder.Entity<AccountReceivable>()
            .HasOne<Customer>()
            .WithMany()
            .HasForeignKey(a => a.CustomerId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<AccountPayable>()
            .Property(a => a.SupplierCode).HasMaxLength(20);

        modelBuilder.Entity<AccountPayable>()
            .Property(a => a.SupplierName).HasMaxLength(200);

        modelBuilder.Entity<AccountPayable>()
            .Property(a => a.DocumentTypeCode).HasMaxLength(5);

        modelBuilder.Entity<AccountPayable>()
            .Property(a => a.DocumentNumber).HasMaxLength(40);

        modelBuilder.Entity<AccountPayable>()
            .Property(a => a.VoucherNumber).HasMaxLength(20);

        modelBuilder.Entity<AccountPayable>()
            .Property(a => a.Glosa).HasMaxLength(250);

        modelBuilder.Entity<AccountPayable>()
            .Property(a => a.CurrencyCode).HasMaxLength(2);

        modelBuilder.Entity<AccountPayable>()
            .Property(a => a.ChartAccountCode).HasMaxLength(20);

        modelBuilder.Entity<AccountPayable>()
            .Property(a => a.Amount).HasPrecision(18, 2);

        modelBuilder.Entity<AccountPayable>()
            .Property(a => a.Balance).HasPrecision(18, 2);

        modelBuilder.Entity<AccountPayable>()
            .HasIndex(a => a.SupplierId);

        // Same composite layout as receivables, with supplier code, account code and document
        // number, and equally without uniqueness.
        modelBuilder.Entity<AccountPayable>()
            .HasIndex(a => new { a.SupplierCode, a.ChartAccountCode, a.DocumentNumber });

        modelBuilder.Entity<AccountPayable>()
            .HasOne<Supplier>()
            .WithMany()
            .HasForeignKey(a => a.SupplierId)
            .OnDelete(DeleteBehavior.Restrict);

        // Conciliación contable de banco. Cascade desde la transacción bancaria: si el
        // movimiento se borra, sus vínculos van con él.
        modelBuilder.Entity<BankReconciliationLink>()
            .Property(l => l.Amount).HasPrecision(18, 2);

        modelBuilder.Entity<BankReconciliationLink>()
            .Property(l => l.Notes).HasMaxLength(250);

        modelBuilder.Entity<BankReconciliationLink>()
            .HasIndex(l => l.BankTransactionId);

        // DocumentId has no foreign key configured here. Which table it points into depends on
        // TargetType, so deleting a receivable or payable leaves links to it untouched, and this
        // index finds them by type and id.
        modelBuilder.Entity<BankReconciliationLink>()
            .HasIndex(l => new { l.TargetType, l.DocumentId });

        // Deleting a bank transaction removes its links. Each link then removes its deductions
        // through the next cascade, so one delete clears two levels.
        modelBuilder.Entity<BankReconciliationLink>()
            .HasOne<BankTransaction>()
            .WithMany()
            .HasForeignKey(l => l.BankTransactionId)
            .OnDelete(DeleteBehavior.Cascade);

        // Deducciones contables de un vínculo de cobranza. Cascade desde el vínculo: si se
        // borra, sus deducciones van con él.
        modelBuilder.Entity<BankReconciliationLinkDeduction>()
            .Property(d => d.AccountCode).HasMaxLength(20);

        modelBuilder.Entity<BankReconciliationLinkDeduction>()
            .Property(d => d.Description).HasMaxLength(250);

        modelBuilder.Entity<BankReconciliationLinkDeduction>()
            .Property(d => d.Amount).HasPrecision(18, 2);

        // 9,4 allows up to 99999.9999. A rate keeps four decimals, and a fifth does not survive.
        modelBuilder.Entity<BankReconciliationLinkDeduction>()
            .Property(d => d.IgvRate).HasPrecision(9, 4);

        modelBuilder.Entity<BankReconciliationLinkDeduction>()
            .HasIndex(d => d.BankReconciliationLinkId);

        // Configured with the Deductions navigation, so deductions added to a link's collection
        // are saved with it. Removing the link, directly or through its bank transaction, deletes
        // them.
        modelBuilder.Entity<BankReconciliationLinkDeduction>()
            .HasOne<BankReconciliationLink>()
            .WithMany(l => l.Deductions)
            .HasForeignKey(d => d.BankReconciliationLinkId)
            .OnDelete(DeleteBehavior.Cascade);

        // Cargo bancario gastado directo. Cascade desde la transacción bancaria: si el
        // movimiento se borra, sus líneas directas van con él.
        modelBuilder.Entity<BankTransactionDirectExpenseLine>()
            .Property(l => l.AccountCode).HasMaxLength(20);

        modelBuilder.Entity<BankTransactionDirectExpenseLine>()
            .Property(l => l.Description).HasMaxLength(250);

        modelBuilder.Entity<BankTransactionDirectExpenseLine>()
            .Property(l => l.Amount).HasPrecision(18, 2);

        modelBuilder.Entity<BankTransactionDirectExpenseLine>()
            .HasIndex(l => l.BankTransactionId);

        // DirectExpenseLines on BankTransaction is the parent side. Lines added to that collection
        // are saved with the transaction and are deleted together with it.
        modelBuilder.Entity<BankTransactionDirectExpenseLine>()
            .HasOne<BankTransaction>()
            .WithMany(t => t.DirectExpenseLines)
            .HasForeignKey(l => l.BankTransactionId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
