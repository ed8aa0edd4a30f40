/*
 * Opens a live connection to the configured FENRINO database and previews its mdh_plan table. Both
 * methods first read the FENRINO integration configuration from the current company's database.
 * They then branch on the configured database type: Access, SQL Server, or any other value, which
 * is handled as MySQL. Opening returns null for a missing, untyped or disabled configuration and
 * lets connection errors propagate. Previewing turns those same conditions, and any exception,
 * into a failed result with a Spanish message.
 */
using System.Data.OleDb;
using System.Text.Json;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Integrations;
using Solvedex.Domain.Entities;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;

namespace Solvedex.Persistence.CompanyDb;

public partial class IntegrationConfigurationService : IIntegrationConfigurationService
{
    /// <summary>
    /// Returns null when no FENRINO configuration exists, no database type is set, or the
    /// integration is disabled. On success the caller owns the open connection inside the returned
    /// FenrinoConnection.
    /// </summary>
    public async Task<FenrinoConnection> OpenFenrinoConnectionAsync(CancellationToken cancellationToken = default)
    {
        IntegrationConfiguration? config;
        // The braces dispose the company database context as soon as the configuration is read,
        // before any external connection is attempted.
        await using (var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken))
        {
            config = await FenrinoNetworkShare.FirstFenrinoAsync(db.IntegrationConfigurations, cancellationToken);
        }

        // A disabled or incomplete configuration yields null rather than an exception, so callers
        // must check for null before using the result.
        if (config is null || !config.DatabaseType.HasValue || !config.IsEnabled)
            return null;

        switch (config.DatabaseType.Value)
        {
            case FenrinoDatabaseType.Access:
                if (!OperatingSystem.IsWindows())
                    throw new PlatformNotSupportedException("El acceso a bases Access (.mdb) solo funciona en Windows.");
                // The synchronous Access open runs on the thread pool; the token only stops the
                // task from starting and does not interrupt an open already in progress.
                return await Task.Run(() => OpenAccessConnection(config), cancellationToken);

            case FenrinoDatabaseType.SqlServer:
            {
                var connectionString = await BuildSqlServerConnectionStringAsync(config, cancellationToken);
                var sqlConnection = new SqlConnection(connectionString);
                try
                {
                    // If opening fails, the connection is disposed and the exception rethrown; on
                    // success, ownership passes to the returned FenrinoConnection.
                    await sqlConnection.OpenAsync(cancellationToken);
                }
                catch
                {
                    await sqlConnection.DisposeAsync();
                    throw;
                }

                return new FenrinoConnection(sqlConnection, FenrinoSqlDialect.SqlServer);
            }

            default:
            {
                // A missing secret becomes an empty password instead of an error, and
                // CredentialKey is dereferenced without a null check.
                var password = await _credentialStore.GetSecretAsync(config.CredentialKey!, cancellationToken) ?? string.Empty;
                // A null port falls back to 3306. With ConvertZeroDateTime, zero dates are read as
                // DateTime.MinValue instead of throwing.
                var connStr = new MySqlConnectionStringBuilder
                {
                    Server = DatabaseHostHelper.NormalizeHost(config.Host),
                    Port = (uint)(config.Port ?? 3306),
                    Database = config.DatabaseName,
                    UserID = config.DatabaseUsername,
                    Password = password,
                    AllowPublicKeyRetrieval = true,
                    ConvertZeroDateTime = true
                }.ConnectionString;
                var mysql = new MySqlConnection(connStr);
                try
                {
                    await mysql.OpenAsync(cancellationToken);
                }
                catch
                {
                    await mysql.DisposeAsync();
                    throw;
                }

                return new FenrinoConnection(mysql, FenrinoSqlDialect.MySql);
            }
        }
    }

    public async Task<FenrinoPlanPreviewResult> PreviewFenrinoPlanAsync(
        CancellationToken cancellationToken = default)
    {
        // Unlike the open method, this context stays alive until the preview returns.
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var config = await FenrinoNetworkShare.FirstFenrinoAsync(db.IntegrationConfigurations, cancellationToken);

        // The null-conditional test covers both a missing configuration and one without a database
        // type.
        if (config?.DatabaseType is null)
            return new FenrinoPlanPreviewResult
            {
                Succeeded = false,
                Message = "Todavía no guardaste la configuración de FENRINO."
            };

        if (!config.IsEnabled)
            return new FenrinoPlanPreviewResult
            {
                Succeeded = false,
                Message = "La integración con FENRINO está deshabilitada. Actívala en Integraciones primero."
            };

        try
        {
            return config.DatabaseType switch
            {
                FenrinoDatabaseType.SqlServer => await PreviewPlanSqlServerAsync(config, cancellationToken),
                FenrinoDatabaseType.Access =>
                    OperatingSystem.IsWindows()
                        ? await PreviewPlanAccessAsync(config, cancellationToken)
                        : new FenrinoPlanPreviewResult
                        {
                            Succeeded = false,
                            Message = "El acceso a bases Access (.mdb) solo funciona en Windows."
                        },
                _ => await PreviewPlanMySqlAsync(config, cancellationToken)
            };
        }
        catch (Exception ex)
        {
            // Any failure is logged as a warning. Access errors get a message built from the
            // exception and the file path; all other types get one generic hint.
            Serilog.Log.Warning(ex, "Error al inspeccionar mdh_plan de FENRINO");
            return new FenrinoPlanPreviewResult
            {
                Succeeded = false,
                Message = config.DatabaseType == FenrinoDatabaseType.Access
                    ? FenrinoAccessFile.DescribeOpenError(ex, config.FilePath)
                    : "No se pudo leer mdh_plan. Revisa la conexión con \"Probar conexión\" primero."
            };
        }
    }
}
