/*
 * Tests the company's stored FENRINO connection and records the outcome. TestCurrentAsync opens
 * the current company's database, takes the first FENRINO configuration and picks a SQL Server,
 * Access or MySQL tester from its DatabaseType. Each tester builds a connection string from the
 * configuration plus a secret looked up by CredentialKey, then reads one row of mdh_var into a
 * TestConnectionResult. After the tester returns or its exception is caught, the time, success
 * flag and message are written back onto the configuration and saved.
 */
using System.Data.Common;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Integrations;
using Solvedex.Domain.Entities;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Serilog;

namespace Solvedex.Persistence.CompanyDb;

public partial class IntegrationConfigurationService : IIntegrationConfigurationService
{
    /// <summary>
    /// Has no try/catch, so connection and query errors reach the catch in TestCurrentAsync, which
    /// turns them into a failed result.
    /// </summary>
    private async Task<TestConnectionResult> TestMySqlAsync(IntegrationConfiguration config, CancellationToken cancellationToken)
    {
        // A missing secret becomes an empty password, so the attempt still runs and fails at login
        // instead of here.
        string password = await _credentialStore.GetSecretAsync(config.CredentialKey, cancellationToken) ?? string.Empty;
        // Port falls back to 3306 when the configuration has none.
        MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder
        {
            Server = DatabaseHostHelper.NormalizeHost(config.Host),
            Port = (uint)(config.Port ?? 3306),
            Database = config.DatabaseName ?? string.Empty,
            UserID = config.DatabaseUsername ?? string.Empty,
            Password = password,
            AllowPublicKeyRetrieval = true,
        };
        string connectionString = builder.ConnectionString;
        await using MySqlConnection connection = new MySqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);
        await using MySqlCommand command = connection.CreateCommand();
        command.CommandText = "SELECT VAR30, VAR33, VAR5 FROM mdh_var LIMIT 1;";
        await using MySqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        // Only the first row is read, and the SELECT column order fixes the indexes: 0 is the
        // name, 1 the RUC, and 2 goes to EjercicioText as a raw value or null.
        if (await reader.ReadAsync(cancellationToken))
        {
            string name = reader.IsDBNull(0) ? "(sin nombre)" : reader.GetString(0);
            string ruc = reader.IsDBNull(1) ? "(sin RUC)" : reader.GetString(1);
            return new TestConnectionResult
            {
                Succeeded = true,
                Message = $"Conectado. Empresa en FENRINO: {name.Trim()} (RUC {ruc.Trim()}).{EjercicioText(reader.IsDBNull(2) ? null : reader.GetValue(2))}",
            };
        }

        // Reaching the server and the table counts as success even when no row comes back.
        return new TestConnectionResult { Succeeded = true, Message = "Conectado, pero mdh_var está vacía." };
    }

    public async Task<TestConnectionResult> TestCurrentAsync(CancellationToken cancellationToken)
    {
        await using CompanyDbContext dbContext = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        IntegrationConfiguration? config = await FenrinoNetworkShare.FirstFenrinoAsync(dbContext.IntegrationConfigurations, cancellationToken);
        if (config == null || config.DatabaseType == null)
        {
            return new TestConnectionResult { Succeeded = false, Message = "Todavía no guardaste la configuración de FENRINO." };
        }

        TestConnectionResult result;
        try
        {
            // Any DatabaseType other than SqlServer or Access uses the MySQL tester.
            result = config.DatabaseType switch
            {
                FenrinoDatabaseType.SqlServer => await TestSqlServerAsync(config, cancellationToken),
                FenrinoDatabaseType.Access => System.OperatingSystem.IsWindows()
                    ? await TestAccessAsync(config, cancellationToken)
                    : new TestConnectionResult { Succeeded = false, Message = "El acceso a bases Access (.mdb) solo funciona en Windows." },
                _ => await TestMySqlAsync(config, cancellationToken),
            };
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Error al probar conexión a FENRINO");
            result = new TestConnectionResult
            {
                Succeeded = false,
                Message = config.DatabaseType == FenrinoDatabaseType.Access
                    ? FenrinoAccessFile.DescribeOpenError(ex, config.FilePath)
                    : "No se pudo conectar. Revisa los datos de conexión.",
            };
        }

        // Runs for both success and failure, and saves through the same dbContext the
        // configuration was loaded from.
        config.LastTestedAt = DateTime.UtcNow;
        config.LastTestSucceeded = result.Succeeded;
        config.LastTestMessage = result.Message;
        await dbContext.SaveChangesAsync(cancellationToken);
        return result;
    }

    private async Task<TestConnectionResult> TestSqlServerAsync(IntegrationConfiguration config, CancellationToken cancellationToken)
    {
        string password = await _credentialStore.GetSecretAsync(config.CredentialKey, cancellationToken) ?? string.Empty;
        // Catches its own errors, so SQL Server failures are logged here and never reach the catch
        // in TestCurrentAsync.
        try
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder
            {
                DataSource = $"{DatabaseHostHelper.NormalizeHost(config.Host)},{config.Port ?? 1433}",
                InitialCatalog = config.DatabaseName ?? string.Empty,
                UserID = config.DatabaseUsername ?? string.Empty,
                Password = password,
            };
            string connectionString = builder.ConnectionString;
            await using SqlConnection connection = new SqlConnection(connectionString);
            await connection.OpenAsync(cancellationToken);
            await using SqlCommand command = connection.CreateCommand();
            // Unlike the MySQL query, this takes the row where VAR1 = 1, so a table with no such
            // row gets the empty-table message.
            command.CommandText = "SELECT VAR30, VAR33, VAR5 FROM mdh_var WHERE VAR1 = 1;";
            await using SqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
            if (await reader.ReadAsync(cancellationToken))
            {
                string name = reader.IsDBNull(0) ? "(sin nombre)" : reader.GetString(0);
                string ruc = reader.IsDBNull(1) ? "(sin RUC)" : reader.GetString(1);
                return new TestConnectionResult
                {
                    Succeeded = true,
                    Message = $"Conectado. Empresa en FENRINO: {name.Trim()} (RUC {ruc.Trim()}).{EjercicioText(reader.IsDBNull(2) ? null : reader.GetValue(2))}",
                };
            }

            return new TestConnectionResult { Succeeded = true, Message = "Conectado, pero mdh_var está vacía." };
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Error al probar conexión a FENRINO (SQL Server)");
            return new TestConnectionResult { Succeeded = false, Message = "No se pudo conectar. Revisa los datos de conexión." };
        }
    }
}
