/*
 * Lists the company's integration configurations and reads voucher rows from a configured SQL
 * Server database. ListAsync loads every stored configuration and adds a disabled row for each
 * IntegrationSystemKey that lacks one. It saves, then maps each key to a DTO that reports only
 * whether a credential or network password exists. FetchVoucherRowsSqlServerAsync connects using
 * the configuration and checks the mdh_vou columns the first time it sees a given configuration
 * id. It then runs the query produced by SqlServerVoucherKeys and turns the results into rows with
 * ReadVoucherRows.
 */
using Solvedex.Application.Abstractions;
using Solvedex.Application.Integrations;
using Solvedex.Application.Banking;
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;

namespace Solvedex.Persistence.CompanyDb;

public partial class IntegrationConfigurationService : IIntegrationConfigurationService
{
    public async Task<IReadOnlyList<IntegrationConfigurationDto>> ListAsync(
        CancellationToken cancellationToken = default)
    {
        // The context is scoped to the current company and is disposed in the finally block, even
        // when seeding or a credential lookup throws.
        var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        try
        {
            // Keying by SystemKey assumes at most one row per key, because ToDictionaryAsync
            // throws on a duplicate key.
            var configs = await db.IntegrationConfigurations
                .ToDictionaryAsync(i => i.SystemKey, cancellationToken);

            // Seed missing rows for any SystemKey that lacks a row
            foreach (var key in Enum.GetValues<IntegrationSystemKey>())
            {
                if (!configs.ContainsKey(key))
                {
                    var seedEntity = new IntegrationConfiguration
                    {
                        Id = Guid.NewGuid(),
                        SystemKey = key,
                        IsEnabled = false,
                        ApiEndpoint = key == IntegrationSystemKey.DniLookup
                            ? "https://api.decolecta.com" : null,
                        CredentialKey = BuildCredentialKey(key),
                        CreatedAt = DateTime.UtcNow
                    };
                    db.IntegrationConfigurations.Add(seedEntity);
                    // The new entity also goes into the dictionary, so the mapping loop below
                    // finds a row for every key without a second query.
                    configs[key] = seedEntity;
                }
            }

            // This runs even when nothing was seeded, in which case there are no pending changes
            // to write.
            await db.SaveChangesAsync(cancellationToken);

            var results = new List<IntegrationConfigurationDto>();
            foreach (var key in Enum.GetValues<IntegrationSystemKey>())
            {
                var entity = configs[key];
                // Each key costs one credential store call, made in turn. Only the secret's
                // presence leaves this method, never its value.
                var secret = await _credentialStore
                    .GetSecretAsync(entity.CredentialKey, cancellationToken);
                var hasCredential = !string.IsNullOrEmpty(secret);
                results.Add(new IntegrationConfigurationDto
                {
                    Id = entity.Id,
                    SystemKey = entity.SystemKey,
                    IsEnabled = entity.IsEnabled,
                    AccountingSystem = entity.AccountingSystem,
                    DatabaseType = entity.DatabaseType,
                    Host = entity.Host,
                    Port = entity.Port,
                    DatabaseName = entity.DatabaseName,
                    DatabaseUsername = entity.DatabaseUsername,
                    FilePath = entity.FilePath,
                    Ruc = entity.Ruc,
                    PortalUsername = entity.PortalUsername,
                    ApiEndpoint = entity.ApiEndpoint,
                    HasCredential = hasCredential,
                    NetworkUsername = entity.NetworkUsername,
                    HasNetworkPassword = !string.IsNullOrEmpty(entity.NetworkPasswordProtected),
                    LastTestedAt = entity.LastTestedAt,
                    LastTestSucceeded = entity.LastTestSucceeded,
                    LastTestMessage = entity.LastTestMessage
                });
            }

            return results;
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    private async Task<IReadOnlyList<FenrinoVoucherRawRow>> FetchVoucherRowsSqlServerAsync(
        IntegrationConfiguration config,
        string sql,
        IReadOnlyDictionary<string, object> parameters,
        CancellationToken cancellationToken)
    {
        var connectionString = await BuildSqlServerConnectionStringAsync(config, cancellationToken);

        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);

        // Validate schema once per configured integration entity id.
        await using (var schemaCommand = connection.CreateCommand())
        {
            // Validation is tracked by configuration Id, not by database. Two configurations that
            // point at the same server are each checked once.
            if (!MdhVouSchemaValidated.ContainsKey(config.Id))
            {
                schemaCommand.CommandText =
                    "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'mdh_vou';";

                await using var schemaReader = await schemaCommand.ExecuteReaderAsync(cancellationToken);
                // Column names are compared without regard to case, so a column stored as
                // MDH_VOU_X still matches a required mdh_vou_x.
                var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                while (await schemaReader.ReadAsync(cancellationToken))
                    columns.Add(schemaReader.GetString(0));

                ValidateMdhVouColumns(columns);
                // The id is recorded only after ValidateMdhVouColumns returns, so if it throws,
                // the check runs again on the next call.
                MdhVouSchemaValidated[config.Id] = true;
            }
        }

        var (finalSql, finalParameters) = SqlServerVoucherKeys(sql, parameters);

        await using var command = connection.CreateCommand();
        command.CommandText    = finalSql;
        // This allows 180 seconds instead of the client library's default of 30, for slow voucher
        // queries.
        command.CommandTimeout = 180;
        foreach (var (name, value) in finalParameters)
            command.Parameters.AddWithValue(name, value);

        await using var reader = await command
            .ExecuteReaderAsync(cancellationToken);

        // The rows are read here while the reader and connection are still open, because both are
        // disposed when the method returns.
        return ReadVoucherRows(reader);
    }
}
