/*
 * Tests a SQL Server integration configuration by opening a connection and reading the first row
 * of mdh_var, returning a success message with the company name, RUC and exercise value found
 * there. Errors from opening or querying are not caught here, so they reach the caller as
 * exceptions.
 */
using Solvedex.Application.Abstractions;
using Solvedex.Application.Integrations;
using Solvedex.Domain.Entities;
using Microsoft.Data.SqlClient;

namespace Solvedex.Persistence.CompanyDb;

public partial class IntegrationConfigurationService : IIntegrationConfigurationService
{
    public async Task<TestConnectionResult> TestAsync(IntegrationConfiguration config, CancellationToken cancellationToken)
    {
        var connectionString = await BuildSqlServerConnectionStringAsync(config, cancellationToken);
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync(cancellationToken);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "SELECT TOP 1 VAR30, VAR33, VAR5 FROM mdh_var;";

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        if (await reader.ReadAsync(cancellationToken))
        {
            // Null columns become placeholder text, so the Trim calls in the message never see
            // null.
            var nombre = reader.IsDBNull(0) ? "(sin nombre)" : reader.GetString(0);
            var ruc = reader.IsDBNull(1) ? "(sin RUC)" : reader.GetString(1);
            // Left untyped and possibly null; EjercicioText formats it.
            var ejercicio = reader.IsDBNull(2) ? null : reader.GetValue(2);
            return new TestConnectionResult
            {
                Succeeded = true,
                Message = $"Conectado. Empresa en FENRINO: {nombre.Trim()} (RUC {ruc.Trim()})." + EjercicioText(ejercicio)
            };
        }

        // An empty table still counts as success, because the connection and query both worked.
        return new TestConnectionResult { Succeeded = true, Message = "Conectado, pero mdh_var está vacía." };
    }
}
