/*
 * Opens a catalog company's external database with the driver its Engine picks, reads the first
 * row of mdh_var, and returns VAR33 as the tax id and VAR30 as the name. Expected failures come
 * back as a null Info with a message instead of an exception: Access off Windows, a missing file,
 * an empty table or a DbException.
 */
using System.Data.Common;
using System.Data.OleDb;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Solvedex.Domain.Entities;

namespace Solvedex.Persistence.Integrations;

/// <summary>RUC y razón social que la base de FENRINO de una empresa tiene en mdh_var (VAR33 y VAR30).</summary>
public sealed record FenrinoCompanyInfo(string Ruc, string RazonSocial);

/// <summary>Lee el RUC y la razón social de la base de FENRINO de una empresa del catálogo.</summary>
public static class FenrinoCompanyInfoReader
{
    /// <summary>Los datos leídos, o null y el motivo si no se pudo conectar o leer.</summary>
    public static async Task<(FenrinoCompanyInfo? Info, string? Problem)> ReadAsync(FenrinoCatalogCompany company, CancellationToken cancellationToken = default)
    {
        DbConnection connection;
        switch (company.Engine)
        {
            case FenrinoDatabaseType.Access:
                // This return happens before any connection exists, so nothing needs disposing.
                if (!OperatingSystem.IsWindows()) return (null, "La base Access de FENRINO solo se puede leer en Windows.");
                if (string.IsNullOrWhiteSpace(company.FilePath) || !File.Exists(company.FilePath))
                    return (null, $"No se encontró la base de FENRINO ({company.FilePath}).");
                connection = new OleDbConnection($"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={company.FilePath};Locale Identifier=3082;");
                break;
            case FenrinoDatabaseType.SqlServer:
                // With a port the data source is "host,port", so port 1433 gives "host,1433"; null
                // names and credentials become empty strings.
                connection = new SqlConnection(new SqlConnectionStringBuilder
                {
                    DataSource = company.Port is { } sqlPort ? $"{DatabaseHostHelper.NormalizeHost(company.Host)},{sqlPort}" : DatabaseHostHelper.NormalizeHost(company.Host),
                    InitialCatalog = company.DatabaseName ?? string.Empty,
                    UserID = company.Username ?? string.Empty,
                    Password = company.Password ?? string.Empty,
                    TrustServerCertificate = true,
                }.ConnectionString);
                break;
            // Every engine other than Access and SQL Server goes to MySQL, on port 3306 when none
            // is set.
            default:
                connection = new MySqlConnection(new MySqlConnectionStringBuilder
                {
                    Server = DatabaseHostHelper.NormalizeHost(company.Host),
                    Port = (uint)(company.Port ?? 3306),
                    Database = company.DatabaseName ?? string.Empty,
                    UserID = company.Username ?? string.Empty,
                    Password = company.Password ?? string.Empty,
                    AllowPublicKeyRetrieval = true,
                }.ConnectionString);
                break;
        }

        // Disposes the connection on every return below, including the empty-table one inside the
        // try.
        await using (connection)
        {
            try
            {
                // Cancellation is not a DbException, so it propagates instead of becoming a
                // Problem.
                await connection.OpenAsync(cancellationToken);
                await using var command = connection.CreateCommand();
                command.CommandText = "SELECT VAR30, VAR33 FROM mdh_var";
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                if (!await reader.ReadAsync(cancellationToken))
                    return (null, "La base de FENRINO no tiene datos de la empresa (mdh_var vacía).");

                // DBNull gives an empty string; any other value is converted to text and trimmed.
                string Text(int i) => reader.IsDBNull(i) ? string.Empty : Convert.ToString(reader.GetValue(i))?.Trim() ?? string.Empty;
                // Index 1 is VAR33 and index 0 is VAR30, following the column order of the SELECT.
                return (new FenrinoCompanyInfo(Text(1), Text(0)), null);
            }
            catch (DbException ex)
            {
                return (null, $"No se pudo leer la base de FENRINO: {ex.Message}");
            }
        }
    }
}
