/*
 * Reads the chart-of-accounts preview rows from the `mdh_plan` table of an external MySQL or SQL
 * Server database described by an `IntegrationConfiguration`. Both methods follow the same order:
 * open a connection, collect the table's column names from `INFORMATION_SCHEMA` into a
 * case-insensitive set and pass it to `ValidateMdhPlanColumns`, then select the four account
 * columns and hand the reader to `ReadCodeNameLevelTypeRows`.
 */
using System.Data;
using System.Runtime.CompilerServices;
using ClosedXML.Excel;
using ExcelDataReader;
using Solvedex.Application.Abstractions;
using Solvedex.Domain.Entities;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;

namespace Solvedex.Persistence.CompanyDb;

public partial class IntegrationConfigurationService: IIntegrationConfigurationService
{
    private async Task<IReadOnlyList<(string Code, string Name, string Level, string Type)>>
        GetMySqlPlanAccountsPreviewAsync(IntegrationConfiguration config, CancellationToken cancellationToken)
    {
        // A null secret from the credential store becomes an empty password rather than an error
        // here.
        var password = await _credentialStore.GetSecretAsync(config.CredentialKey, cancellationToken) ?? string.Empty;
        // Port falls back to 3306 when the configuration leaves it null.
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
        await connection.OpenAsync(cancellationToken);

        await using (var validationCommand = connection.CreateCommand())
        {
            // `DATABASE()` limits the lookup to the schema this connection opened, so an
            // `mdh_plan` table in another schema on the same server is not counted.
            validationCommand.CommandText =
                "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'mdh_plan';";
            await using var reader = await validationCommand.ExecuteReaderAsync(cancellationToken);
            // Case-insensitive, so a column reported as "cuenta" still matches "CUENTA".
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (await reader.ReadAsync(cancellationToken))
                columns.Add(reader.GetString(0));

            // Validation happens inside this block, so its reader is disposed before the next
            // command runs on the same connection.
            ValidateMdhPlanColumns(columns);
        }

        await using var command = connection.CreateCommand();

        // The four selected columns line up in order with the Code, Name, Level and Type fields of
        // the returned tuples.
        command.CommandText = "SELECT CUENTA, NOMBRE, BD, RNF FROM mdh_plan;";
        await using var dataReader = await command.ExecuteReaderAsync(cancellationToken);

        return ReadCodeNameLevelTypeRows(dataReader);
    }


    private async Task<IReadOnlyList<(string Code, string Name, string Level, string Type)>>
        GetSqlServerPlanAccountsPreviewAsync(IntegrationConfiguration config, CancellationToken cancellationToken)
    {
        var connectionString = await BuildSqlServerConnectionStringAsync(config, cancellationToken);
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);
        await using (var validationCommand = connection.CreateCommand())
        {
            // No schema filter here, so columns of any `mdh_plan` table in the database, under any
            // schema, land in the same set.
            validationCommand.CommandText = "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'mdh_plan';";
            await using var reader = await validationCommand.ExecuteReaderAsync(cancellationToken);
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (await reader.ReadAsync(cancellationToken))
                columns.Add(reader.GetString(0));

            ValidateMdhPlanColumns(columns);
        }

        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT CUENTA, NOMBRE, BD, RNF FROM mdh_plan;";
        await using var dataReader = await command.ExecuteReaderAsync(cancellationToken);
        // The reader and connection stay open until this call returns, because both are disposed
        // only when the method exits.
        return ReadCodeNameLevelTypeRows(dataReader);
    }
}
