/*
 * Reads raw voucher rows from the external database named by the current company's integration
 * configuration. The method looks up the company's configuration and returns an empty list when it
 * is missing, disabled or has no database type, then dispatches on that type. The MySQL path
 * fetches the password from the credential store, checks the mdh_vou columns once per
 * configuration Id through the MdhVouSchemaValidated map, then runs the caller's SQL and hands the
 * reader to ReadVoucherRows.
 */
using Solvedex.Domain.Entities;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Banking;
using MySqlConnector;

namespace Solvedex.Persistence.CompanyDb;

public partial class IntegrationConfigurationService : IIntegrationConfigurationService
{
    public async Task<IReadOnlyList<FenrinoVoucherRawRow>> FetchFenrinoVoucherRowsAsync(
        string sql,
        IReadOnlyDictionary<string, object> parameters,
        CancellationToken cancellationToken = default)
    {
        // The context only serves the configuration lookup and is disposed when the method
        // returns.
        await using var context = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var config = await FenrinoNetworkShare.FirstFenrinoAsync(context.IntegrationConfigurations, cancellationToken);
        if (config is null || config.DatabaseType is null || !config.IsEnabled)
            return Array.Empty<FenrinoVoucherRawRow>();

        // Access yields an empty list off Windows; the default arm sends every other type, MySQL
        // included, to the MySQL reader.
        return config.DatabaseType switch
        {
            FenrinoDatabaseType.Access => OperatingSystem.IsWindows()
                ? await FetchVoucherRowsAccessAsync(config, sql, parameters, cancellationToken)
                : Array.Empty<FenrinoVoucherRawRow>(),
            FenrinoDatabaseType.SqlServer => await FetchVoucherRowsSqlServerAsync(config, sql, parameters, cancellationToken),
            _ => await FetchVoucherRowsMySqlAsync(config, sql, parameters, cancellationToken)
        };
    }

    private async Task<IReadOnlyList<FenrinoVoucherRawRow>> FetchVoucherRowsMySqlAsync(
        IntegrationConfiguration config,
        string sql,
        IReadOnlyDictionary<string, object> parameters,
        CancellationToken cancellationToken)
    {
        // A missing secret becomes an empty password, so failure surfaces when the connection
        // opens.
        var password = await _credentialStore.GetSecretAsync(config.CredentialKey, cancellationToken) ?? string.Empty;
        var cs = new MySqlConnectionStringBuilder
        {
            Server = DatabaseHostHelper.NormalizeHost(config.Host),
            Port = (uint)(config.Port ?? 3306),
            Database = config.DatabaseName,
            UserID = config.DatabaseUsername,
            Password = password,
            AllowPublicKeyRetrieval = true
        }.ConnectionString;
        await using var conn = new MySqlConnection(cs);
        await conn.OpenAsync(cancellationToken);

        await using (var schemaCmd = conn.CreateCommand())
        {
            // The flag is set only after ValidateMdhVouColumns returns, so if it throws, the check
            // repeats on the next call.
            if (!MdhVouSchemaValidated.ContainsKey(config.Id))
            {
                schemaCmd.CommandText = "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'mdh_vou';";
                await using (var reader = await schemaCmd.ExecuteReaderAsync(cancellationToken))
                {
                    // Case-insensitive, so "Amount" and "amount" count as the same column.
                    var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    while (await reader.ReadAsync(cancellationToken))
                        columns.Add(reader.GetString(0));
                    ValidateMdhVouColumns(columns);
                    MdhVouSchemaValidated[config.Id] = true;
                }
            }
        }

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // Keys are added unchanged and must match the placeholders written in sql.
        foreach (var (key, value) in parameters)
            cmd.Parameters.AddWithValue(key, value);

        // The reader stays open until ReadVoucherRows returns its list.
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
        return ReadVoucherRows(r);
    }

}
