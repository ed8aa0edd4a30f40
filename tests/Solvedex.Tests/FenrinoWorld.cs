/*
 * Sets up one isolated FENRINO-plus-company pair per test. CreateAsync makes a FENRINO database
 * and a company database on the shared MariaDB server, both named with one random suffix. It loads
 * the FENRINO schema script into the first and seeds a few reference rows. It then creates the
 * company database from the EF model and stores an IntegrationConfiguration that points at the
 * FENRINO database, with a credential key that TestCredentialStore resolves to the server
 * password. Tests either use Integration directly or build the full container with
 * ProgramServices, read FENRINO tables back with RowsAsync, and rely on Dispose to clear the
 * per-company application-data folders.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using Solvedex.Application.Abstractions;
using Solvedex.Domain.Entities;
using Solvedex.Desktop;
using Solvedex.Domain.Interfaces;
using Solvedex.Infrastructure.Security;
using Solvedex.Persistence;
using Solvedex.Persistence.CompanyDb;
using Solvedex.Persistence.Routing;

namespace Solvedex.Tests;

/// <summary>
/// One company whose FENRINO integration points at a fresh MariaDB database loaded with
/// stubs/FenrinoSchema/fenrino-mariadb.sql; <see cref="Integration"/> is the program's own
/// IntegrationConfigurationService over that company's database.
/// </summary>
internal sealed class FenrinoWorld : IDisposable
{
    public required MariaDbServer Server { get; init; }
    /// <summary>
    /// Name of the FENRINO database, "fenrino_" plus eight hex characters; RowsAsync opens its
    /// connections on it.
    /// </summary>
    public required string FenrinoDatabase { get; init; }
    public required TestCompanyContext Company { get; init; }
    public required IIntegrationConfigurationService Integration { get; init; }
    /// <summary>
    /// Returns a context on this world's single company database for any company id;
    /// ProgramServices registers this same instance as ICompanyDbContextFactory.
    /// </summary>
    public required ICompanyDbContextFactory Companies { get; init; }
    public required ICredentialStore Credentials { get; init; }

    /// <summary>The program's container (ServiceRegistration.AddSolvedex) with this machine's credential store and this world's company database, its session on this company.</summary>
    public ServiceProvider ProgramServices()
    {
        // Registrations added after AddSolvedex come last, so the container resolves this world's
        // credential store and company factory in place of any that AddSolvedex registered for
        // those service types.
        var services = new ServiceCollection()
            .AddSolvedex(DatabaseProvider.MariaDb, o => o.UseMySql(Server.ConnectionString("master"), ServerVersion.Parse("10.11-mariadb")))
            .AddSingleton(Credentials).AddScoped(_ => Companies)
            .BuildServiceProvider();
        // Puts the session on this world's company, so company-scoped services in the container
        // reach the database that CreateAsync built. The caller owns the returned provider and
        // disposes it, as the tests do with await using.
        services.GetRequiredService<SessionCompanyContext>().CompanyId = Company.CompanyId;
        return services;
    }

    public static async Task<FenrinoWorld> CreateAsync(MariaDbServer server, bool enabled = true)
    {
        // One suffix names both databases, so each world gets its own fresh pair and runs on the
        // same server do not collide; it is only hex characters, so it is safe to interpolate into
        // CREATE DATABASE.
        var suffix = Guid.NewGuid().ToString("N")[..8];
        var fenrino = "fenrino_" + suffix;
        // Connects to the server's mysql database, because the FENRINO database does not exist
        // until the next command creates it.
        await using (var root = new MySqlConnection(server.ConnectionString("mysql")))
        {
            await root.OpenAsync();
            await new MySqlCommand($"CREATE DATABASE {fenrino}", root).ExecuteNonQueryAsync();
        }

        var schema = await File.ReadAllTextAsync(SchemaPath());
        await using (var connection = new MySqlConnection(server.ConnectionString(fenrino)))
        {
            await connection.OpenAsync();
            // The whole schema file runs as one multi-statement command on the new database.
            await new MySqlCommand(schema, connection).ExecuteNonQueryAsync();
            // The mdh_to row gives origin 05 a NUMERO03 of 10, which FenrinoWriteTests expects to
            // become vouchers 11 and 12. The plan rows are the accounts those tests post to, and
            // the rate row is dated on their voucher date, 2026-03-15.
            await new MySqlCommand(
                "INSERT INTO mdh_var (VAR1, VAR5, VAR30, VAR33) VALUES (1, '2026', 'EMPRESA DE PRUEBA SAC', '20999999991');" +
                "INSERT INTO mdh_to (TOV, ORIGEN, NUMERO03) VALUES ('05', 'COMPRAS', 10), ('21', 'BANCOS', 0), ('02', 'VENTAS', 0);" +
                "INSERT INTO mdh_plan (CUENTA, NOMBRE) VALUES ('6011', 'MERCADERIAS'), ('40111', 'IGV'), ('42121', 'FACTURAS POR PAGAR'), ('1041', 'BANCO'), ('70121', 'VENTAS'), ('12121', 'FACTURAS POR COBRAR'), ('12122', 'FACTURAS POR COBRAR ME');" +
                "INSERT INTO mdh_td (TD, DOC) VALUES ('01', 'FACTURA');" +
                "INSERT INTO mdh_tc (FECHA, TC, TV) VALUES ('2026-03-15', 3.70, 3.72);", connection).ExecuteNonQueryAsync();
        }

        var company = new TestCompanyContext();
        var credentials = new TestCredentialStore();
        // The company database name reuses the suffix; nothing exists on the server under that
        // name until EnsureCreatedAsync below.
        var factory = new TestCompanyDbFactory(server.ConnectionString("company_" + suffix));
        await using (var db = await factory.CreateAsync(company.CompanyId))
        {
            // Builds the schema from the current CompanyDbContext model rather than through
            // migrations.
            await db.Database.EnsureCreatedAsync();
            // IsEnabled follows the enabled argument, which is how FenrinoWriteTests obtains a
            // world whose preflight refuses. CredentialKey "fenrino-test" is the one key
            // TestCredentialStore holds.
            db.IntegrationConfigurations.Add(new IntegrationConfiguration
            {
                Id = Guid.NewGuid(),
                SystemKey = IntegrationSystemKey.Fenrino,
                AccountingSystem = AccountingSystemKey.Fenrino,
                IsEnabled = enabled,
                DatabaseType = FenrinoDatabaseType.MySql,
                Host = "127.0.0.1",
                Port = server.Port,
                DatabaseName = fenrino,
                DatabaseUsername = MariaDbServer.User,
                CredentialKey = "fenrino-test",
                CreatedAt = DateTime.UtcNow,
            });
            await db.SaveChangesAsync();
        }

        // Integration is built over the same factory, company and credentials that ProgramServices
        // registers, so both paths see the same configuration.
        return new FenrinoWorld
        {
            Server = server,
            FenrinoDatabase = fenrino,
            Company = company,
            Companies = factory,
            Credentials = credentials,
            Integration = new IntegrationConfigurationService(factory, company, credentials),
        };
    }

    /// <summary>A pending movement of a PEN current account (chart account 1041) in the company's database.</summary>
    public async Task<BankTransaction> AddMovementAsync(string description, decimal debit, DateTime date)
    {
        // Each call adds a new Bank, BankAccount and ImportBatch, so two calls give two unrelated
        // accounts, each with one movement.
        await using var db = await Companies.CreateAsync(Company.CompanyId);
        var bank = new Bank { Id = Guid.NewGuid(), Name = "BANCO DE CREDITO", ShortCode = "BCP" };
        var account = new BankAccount { Id = Guid.NewGuid(), BankId = bank.Id, AccountNumber = "191-0000000-0-01", Alias = "BCP soles", ChartAccountCode = "1041" };
        // A random FileHash keeps every batch distinct.
        var batch = new ImportBatch { Id = Guid.NewGuid(), BankAccountId = account.Id, FileName = "extracto.xlsx", FileHash = Guid.NewGuid().ToString("N") };
        // A debit is stored with the negated Amount, so a debit of 50 has Amount -50.
        var movement = new BankTransaction
        {
            Id = Guid.NewGuid(), BankAccountId = account.Id, ImportBatchId = batch.Id, TransactionDate = date,
            Description = description, Debit = debit, Amount = -debit, ItfAmount = 0m, Status = BankTransactionStatus.Pending,
        };
        db.AddRange(bank, account, batch, movement);
        await db.SaveChangesAsync();
        return movement;
    }

    /// <summary>Removes what the company's services wrote in the machine's application-data folder.</summary>
    public void Dispose() => RemoveAppData(Company.CompanyId, "Documentos", "auditoria", "plantillas", "SUNAT");

    /// <summary>
    /// Deletes ProgramData\Solvedex\{area}\{company} for each area, then each area folder and Solvedex
    /// itself when nothing else is left in them.
    /// </summary>
    public static void RemoveAppData(Guid companyId, params string[] areas)
    {
        // CommonApplicationData is ProgramData on Windows, the folder the company's services write
        // under.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Solvedex");
        foreach (var area in areas)
        {
            // Company folders are named by the id in "N" format, the 32 hex digits with no dashes.
            var folder = Path.Combine(root, area, companyId.ToString("N"));
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            // Each area folder is tried right after its company folder is removed, and the
            // Solvedex root only after all areas.
            DeleteIfEmpty(Path.Combine(root, area));
        }
        DeleteIfEmpty(root);
    }

    private static void DeleteIfEmpty(string folder)
    {
        try
        {
            // A non-recursive Delete throws IOException when something was written between the
            // emptiness check and the delete.
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
        }
        catch (IOException)
        {
            // Another run wrote into it meanwhile: it stays for that run to remove.
        }
    }

    /// <summary>Rows of a FENRINO table, read straight from MariaDB.</summary>
    public async Task<List<Dictionary<string, object?>>> RowsAsync(string sql)
    {
        // Each call opens its own connection to the FENRINO database and closes it on return.
        await using var connection = new MySqlConnection(Server.ConnectionString(FenrinoDatabase));
        await connection.OpenAsync();
        await using var reader = await new MySqlCommand(sql, connection).ExecuteReaderAsync();
        var rows = new List<Dictionary<string, object?>>();
        while (await reader.ReadAsync())
            rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, i => reader.IsDBNull(i) ? null : reader.GetValue(i)));
        return rows;
    }

    private static string SchemaPath()
    {
        // Walks from the test binary folder up to the drive root, and the first ancestor holding
        // the script wins.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var path = Path.Combine(dir.FullName, "stubs", "FenrinoSchema", "fenrino-mariadb.sql");
            if (File.Exists(path)) return path;
        }

        // Reached only when no ancestor folder contains the script.
        throw new FileNotFoundException("stubs/FenrinoSchema/fenrino-mariadb.sql");
    }

    private sealed class TestCompanyDbFactory(string connectionString) : ICompanyDbContextFactory
    {
        /// <summary>
        /// The companyId is ignored: every call returns a new context on the one company database,
        /// which the caller must dispose.
        /// </summary>
        public Task<CompanyDbContext> CreateAsync(Guid companyId, CancellationToken cancellationToken = default)
            => Task.FromResult(new CompanyDbContext(new DbContextOptionsBuilder<CompanyDbContext>()
                .UseMySql(connectionString, ServerVersion.Parse("10.11-mariadb")).Options));
    }

    private sealed class TestCredentialStore : ICredentialStore
    {
        /// <summary>
        /// Preloaded with the key stored on the world's integration configuration, so the FENRINO
        /// connection uses MariaDbServer.Password.
        /// </summary>
        private readonly Dictionary<string, string> _secrets = new() { ["fenrino-test"] = MariaDbServer.Password };

        public Task<string?> GetSecretAsync(string key, CancellationToken cancellationToken = default)
            => Task.FromResult(_secrets.GetValueOrDefault(key));

        public Task SetSecretAsync(string key, string secret, CancellationToken cancellationToken = default)
        {
            _secrets[key] = secret;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Removing a missing key is a no-op; the bool returned by Remove is exposed only as a
        /// plain Task.
        /// </summary>
        public Task DeleteSecretAsync(string key, CancellationToken cancellationToken = default) => Task.FromResult(_secrets.Remove(key));
    }
}

/// <summary>The signed-in user's company and permissions.</summary>
internal sealed class TestCompanyContext : ICompanyContext
{
    /// <summary>
    /// A new random id per instance, fixed for that instance's lifetime; it names both the
    /// company's rows and its application-data folders.
    /// </summary>
    public Guid CompanyId { get; } = Guid.NewGuid();
    public Guid CurrentUserId { get; } = Guid.NewGuid();
    public int? CurrentPeriodId => null;
    public int CurrentFiscalYear => 2026;
    public HashSet<string> Permissions { get; } = ["Integraciones", "Integraciones.Configurar"];
    /// <summary>
    /// An exact set lookup only, so "Integraciones" grants nothing beyond that literal code.
    /// </summary>
    public bool HasPermission(string codeOrGroup) => Permissions.Contains(codeOrGroup);
}
