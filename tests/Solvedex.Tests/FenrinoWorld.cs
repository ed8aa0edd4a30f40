using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Solvedex.Application.Abstractions;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.CompanyDb;
using Solvedex.Persistence.Routing;

namespace Solvedex.Tests;

/// <summary>
/// One company whose FENRINO integration points at a fresh MariaDB database loaded with
/// stubs/FenrinoSchema/fenrino-mariadb.sql; <see cref="Integration"/> is the program's own
/// IntegrationConfigurationService over that company's database.
/// </summary>
internal sealed class FenrinoWorld
{
    public required MariaDbServer Server { get; init; }
    public required string FenrinoDatabase { get; init; }
    public required TestCompanyContext Company { get; init; }
    public required IIntegrationConfigurationService Integration { get; init; }

    public static async Task<FenrinoWorld> CreateAsync(MariaDbServer server, bool enabled = true)
    {
        var suffix = Guid.NewGuid().ToString("N")[..8];
        var fenrino = "fenrino_" + suffix;
        await using (var root = new MySqlConnection(server.ConnectionString("mysql")))
        {
            await root.OpenAsync();
            await new MySqlCommand($"CREATE DATABASE {fenrino}", root).ExecuteNonQueryAsync();
        }

        var schema = await File.ReadAllTextAsync(SchemaPath());
        await using (var connection = new MySqlConnection(server.ConnectionString(fenrino)))
        {
            await connection.OpenAsync();
            await new MySqlCommand(schema, connection).ExecuteNonQueryAsync();
            await new MySqlCommand(
                "INSERT INTO mdh_var (VAR1, VAR5, VAR30, VAR33) VALUES (1, '2026', 'EMPRESA DE PRUEBA SAC', '20999999991');" +
                "INSERT INTO mdh_to (TOV, ORIGEN, NUMERO03) VALUES ('05', 'COMPRAS', 10), ('21', 'BANCOS', 0);" +
                "INSERT INTO mdh_plan (CUENTA, NOMBRE) VALUES ('6011', 'MERCADERIAS'), ('40111', 'IGV'), ('42121', 'FACTURAS POR PAGAR'), ('1041', 'BANCO');" +
                "INSERT INTO mdh_td (TD, DOC) VALUES ('01', 'FACTURA');" +
                "INSERT INTO mdh_tc (FECHA, TC, TV) VALUES ('2026-03-15', 3.70, 3.72);", connection).ExecuteNonQueryAsync();
        }

        var company = new TestCompanyContext();
        var factory = new TestCompanyDbFactory(server.ConnectionString("company_" + suffix));
        await using (var db = await factory.CreateAsync(company.CompanyId))
        {
            await db.Database.EnsureCreatedAsync();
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

        return new FenrinoWorld
        {
            Server = server,
            FenrinoDatabase = fenrino,
            Company = company,
            Integration = new IntegrationConfigurationService(factory, company, new TestCredentialStore()),
        };
    }

    /// <summary>Rows of a FENRINO table, read straight from MariaDB.</summary>
    public async Task<List<Dictionary<string, object?>>> RowsAsync(string sql)
    {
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
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var path = Path.Combine(dir.FullName, "stubs", "FenrinoSchema", "fenrino-mariadb.sql");
            if (File.Exists(path)) return path;
        }

        throw new FileNotFoundException("stubs/FenrinoSchema/fenrino-mariadb.sql");
    }

    private sealed class TestCompanyDbFactory(string connectionString) : ICompanyDbContextFactory
    {
        public Task<CompanyDbContext> CreateAsync(Guid companyId, CancellationToken cancellationToken = default)
            => Task.FromResult(new CompanyDbContext(new DbContextOptionsBuilder<CompanyDbContext>()
                .UseMySql(connectionString, ServerVersion.Parse("10.11-mariadb")).Options));
    }

    private sealed class TestCredentialStore : ICredentialStore
    {
        public Task<string?> GetSecretAsync(string key, CancellationToken cancellationToken = default)
            => Task.FromResult<string?>(key == "fenrino-test" ? MariaDbServer.Password : null);

        public Task SetSecretAsync(string key, string secret, CancellationToken cancellationToken = default) => Task.CompletedTask;

        public Task DeleteSecretAsync(string key, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}

/// <summary>The signed-in user's company and permissions.</summary>
internal sealed class TestCompanyContext : ICompanyContext
{
    public Guid CompanyId { get; } = Guid.NewGuid();
    public Guid CurrentUserId { get; } = Guid.NewGuid();
    public int? CurrentPeriodId => null;
    public int CurrentFiscalYear => 2026;
    public HashSet<string> Permissions { get; } = ["Integraciones", "Integraciones.Configurar"];
    public bool HasPermission(string codeOrGroup) => Permissions.Contains(codeOrGroup);
}
