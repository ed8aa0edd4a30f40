/*
 * Reads code/description pairs from a table in an external database described by an integration
 * configuration. The SQL Server path builds a connection string and opens one connection. On it,
 * the path first checks the requested columns against INFORMATION_SCHEMA, then selects both
 * columns with bracket-quoted identifiers. The general path loads an integration configuration
 * from the company database and dispatches on its database type, returning an empty list when the
 * configuration is missing, untyped or disabled.
 */
using System.Runtime.ExceptionServices;
using System.Text;
using Solvedex.Application.Abstractions;
using Solvedex.Domain.Entities;
using Microsoft.Data.SqlClient;

namespace Solvedex.Persistence.CompanyDb;

public partial class IntegrationConfigurationService : IIntegrationConfigurationService
{
	public async Task<IReadOnlyList<(string Code, string Description)>> GetSqlCodeDescriptionListAsync(
		IntegrationConfiguration config,
		string tableName,
		string codeColumn,
		string descColumn,
		CancellationToken cancellationToken = default)
	{
		if (config is null)
			throw new ArgumentNullException(nameof(config));

		// A null DatabaseType also fails this pattern and throws.
		if (config.DatabaseType is not FenrinoDatabaseType.SqlServer)
			throw new InvalidOperationException("Esta operación está disponible únicamente para SQL Server.");

		if (string.IsNullOrWhiteSpace(tableName))
			throw new ArgumentException("El nombre de la tabla es requerido.", nameof(tableName));

		if (string.IsNullOrWhiteSpace(codeColumn))
			throw new ArgumentException("El nombre de la columna de código es requerido.", nameof(codeColumn));

		if (string.IsNullOrWhiteSpace(descColumn))
			throw new ArgumentException("El nombre de la columna de descripción es requerido.", nameof(descColumn));

		string connectionString = await BuildSqlServerConnectionStringAsync(config, cancellationToken);

		await using SqlConnection connection = new(connectionString);
		await connection.OpenAsync(cancellationToken);

		// The block disposes the schema reader before the data command runs on the same
		// connection.
		await using (SqlCommand schemaCommand = connection.CreateCommand())
		{
			schemaCommand.CommandText =
				"SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @t;";
			schemaCommand.Parameters.AddWithValue("@t", tableName);

			// Ignores case, so a requested column named "code" matches a stored "Code".
			HashSet<string> columnNames = new(StringComparer.OrdinalIgnoreCase);
			await using SqlDataReader schemaReader = await schemaCommand.ExecuteReaderAsync(cancellationToken);
			while (await schemaReader.ReadAsync(cancellationToken))
				columnNames.Add(schemaReader.GetString(0));

			ValidateCodeDescriptionColumns(tableName, codeColumn, descColumn, columnNames);
		}

		await using SqlCommand dataCommand = connection.CreateCommand();
		// Doubling ']' keeps each name inside its brackets, e.g. table "a]b" becomes [a]]b].
		dataCommand.CommandText =
			$"SELECT [{codeColumn.Replace("]", "]]")}], [{descColumn.Replace("]", "]]")}] FROM [{tableName.Replace("]", "]]")}];";

		await using SqlDataReader dataReader = await dataCommand.ExecuteReaderAsync(cancellationToken);
		// Rows are consumed here while the reader and connection are still open; both are disposed
		// when the method returns.
		return ReadCodeDescriptionRows(dataReader);
	}

	public async Task<IReadOnlyList<(string Code, string Description)>> GetCodeDescriptionListAsync(
		string tableName,
		string codeColumn,
		string descColumn,
		CancellationToken cancellationToken = default)
	{
		await using CompanyDbContext db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
		IntegrationConfiguration? config = await FenrinoNetworkShare.FirstFenrinoAsync(
			db.IntegrationConfigurations, cancellationToken);

		// Returns an empty list here rather than throwing, unlike the SQL Server-only method.
		if (config is null || config.DatabaseType is null || !config.IsEnabled)
			return Array.Empty<(string, string)>();

		// Any type other than SqlServer or Access falls through to the MySQL fetch, and Access
		// returns an empty list off Windows.
		return config.DatabaseType switch
		{
			FenrinoDatabaseType.SqlServer => await FetchCodeDescriptionSqlServerAsync(
				config, tableName, codeColumn, descColumn, cancellationToken),
#pragma warning disable CA1416 // Validate platform compatibility
			FenrinoDatabaseType.Access => OperatingSystem.IsWindows()
				? await FetchCodeDescriptionAccessAsync(
					config, tableName, codeColumn, descColumn, cancellationToken)
				: Array.Empty<(string, string)>(),
#pragma warning restore CA1416
			_ => await FetchCodeDescriptionMySqlAsync(
				config, tableName, codeColumn, descColumn, cancellationToken),
		};
	}
}
