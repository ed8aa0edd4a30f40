/*
 * Reads code and description pairs from an mdh_to table in an external MySQL or SQL Server
 * database described by an IntegrationConfiguration. Each method opens its own connection and
 * reads the table's column names from INFORMATION_SCHEMA. It passes them to ValidateMdhToColumns,
 * then selects TOV and ORIGEN and hands the reader to ReadCodeDescriptionRows.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Solvedex.Application.Abstractions;
using Solvedex.Domain.Entities;
using Microsoft.Data.SqlClient;
using MySqlConnector;

namespace Solvedex.Persistence.CompanyDb;

public partial class IntegrationConfigurationService : IIntegrationConfigurationService
{
    public async Task<IReadOnlyList<(string Code, string Description)>> GetMdhToDefinicionesAsync(
        IntegrationConfiguration config,
        CancellationToken cancellationToken = default)
    {
        // A missing secret becomes an empty password instead of null, so the connection string
        // builder still receives a string.
        var password = await this._credentialStore.GetSecretAsync(config.CredentialKey, cancellationToken)
            .ConfigureAwait(false) ?? string.Empty;

        // Port falls back to 3306 when config.Port is null. AllowPublicKeyRetrieval lets the
        // driver request the server's public key during authentication.
        var connectionString = new MySqlConnectionStringBuilder
        {
            Server = DatabaseHostHelper.NormalizeHost(config.Host),
            Port = (uint)(config.Port ?? 3306),
            Database = config.DatabaseName,
            UserID = config.DatabaseUsername,
            Password = password,
            AllowPublicKeyRetrieval = true
        }.ConnectionString;

        await using var connection = new MySqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using (var verifyCommand = connection.CreateCommand())
        {
            // DATABASE() limits the lookup to the connected database, so an mdh_to table in
            // another schema on the same server is not counted.
            verifyCommand.CommandText =
                "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'mdh_to';";
            await using var schemaReader = await verifyCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // Case-insensitive so that column names stored in different casing still pass
            // validation.
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (await schemaReader.ReadAsync(cancellationToken).ConfigureAwait(false))
                columns.Add(schemaReader.GetString(0));

            // The block disposes the schema reader before the data command runs, since one
            // connection cannot have both readers open.
            ValidateMdhToColumns(columns);
        }

        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT TOV, ORIGEN FROM mdh_to;";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // Called synchronously, so rows are read while the reader and connection are open; both
        // are disposed when the method returns.
        return ReadCodeDescriptionRows(reader);
    }

    public async Task<IReadOnlyList<(string Code, string Description)>> GetSqlServerDefinicionesAsync(
        IntegrationConfiguration config,
        CancellationToken cancellationToken = default)
    {
        // The SQL Server connection string comes from a shared helper instead of being built here.
        var connectionString = await this.BuildSqlServerConnectionStringAsync(config, cancellationToken).ConfigureAwait(false);
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using (var verifyCommand = connection.CreateCommand())
        {
            // There is no schema filter here, so mdh_to columns from every schema in the database
            // are merged into one set.
            verifyCommand.CommandText =
                "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'mdh_to';";
            await using var schemaReader = await verifyCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (await schemaReader.ReadAsync(cancellationToken).ConfigureAwait(false))
                columns.Add(schemaReader.GetString(0));

            ValidateMdhToColumns(columns);
        }

        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT TOV, ORIGEN FROM mdh_to;";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        return ReadCodeDescriptionRows(reader);
    }
}
