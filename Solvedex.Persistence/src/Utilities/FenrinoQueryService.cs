using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ClosedXML.Excel;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Integrations;
using Solvedex.Application.Utilities.Queries;
using Solvedex.Domain.Interfaces;
using Serilog;

namespace Solvedex.Persistence.Utilities;

/// <summary>
/// Constructor de consultas sobre la base de FENRINO: lee el catálogo de la propia base, arma la
/// consulta con <see cref="FenrinoSqlBuilder"/> (siempre con parámetros), la ejecuta, la exporta y
/// guarda las consultas con nombre en la tabla SIS_CONSULTA de esa misma base.
/// </summary>
public class FenrinoQueryService : IFenrinoQueryService
{
    /// <summary>
    /// Three minutes per command, applied to both the catalog read and every query run.
    /// </summary>
    private const int CommandTimeoutSeconds = 180;
    private const string SavedTable = "SIS_CONSULTA";

    /// <summary>
    /// Enums are stored by name, so saved definitions still read correctly if enum members are
    /// reordered.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly IIntegrationConfigurationService _integrationService;
    private readonly ICompanyContext _companyContext;

    public FenrinoQueryService(
        IIntegrationConfigurationService integrationService,
        ICompanyContext companyContext)
    {
        _integrationService = integrationService;
        _companyContext = companyContext;
    }

    /// <summary>
    /// Permission is checked before a connection is requested. A null connection means the
    /// integration is switched off.
    /// </summary>
    private async Task<FenrinoConnection> OpenAsync(CancellationToken cancellationToken)
    {
        if (!_companyContext.HasPermission(IFenrinoQueryService.RequiredPermission))
            throw new UnauthorizedAccessException("Tu usuario no tiene permiso para consultar FENRINO (se requiere «Integraciones»).");

        return await _integrationService.OpenFenrinoConnectionAsync(cancellationToken)
               ?? throw new InvalidOperationException(
                   "La integración con FENRINO no está habilitada (Utilitarios → Integraciones).");
    }

    public async Task<FenrinoSchema> LoadSchemaAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        var schema = new FenrinoSchema { Dialect = connection.Dialect };

        // Skips unnamed tables, tables hidden by the catalog and Access system tables (MSys
        // prefix). A table entry is created with its first column. Length is read as 64-bit and
        // clamped to int.MaxValue before narrowing. A missing ordinal falls back to the number of
        // columns already added.
        void Add(string table, string column, ColumnKind kind, bool isInteger, object? length, object? ordinal, object? scale)
        {
            if (table.Length == 0 || FenrinoCatalog.IsHidden(table) || table.StartsWith("MSys", StringComparison.OrdinalIgnoreCase))
                return;
            if (!schema.Tables.TryGetValue(table, out var schemaTable))
                schema.Tables[table] = schemaTable = new SchemaTable { Name = table };
            schemaTable.Columns.Add(new SchemaColumn
            {
                Name = column,
                Kind = kind,
                IsInteger = isInteger,
                Length = length is null or DBNull ? null : (int)Math.Min(int.MaxValue, Convert.ToInt64(length, CultureInfo.InvariantCulture)),
                Ordinal = ordinal is null or DBNull ? schemaTable.Columns.Count : Convert.ToInt32(ordinal, CultureInfo.InvariantCulture),
                Scale = scale is null or DBNull ? null : Convert.ToInt32(scale, CultureInfo.InvariantCulture),
            });
        }

        if (connection.Dialect == FenrinoSqlDialect.Access)
        {
            // Access (OLE DB) describes its columns with the OleDbType number.
            var columns = connection.Connection.GetSchema("Columns");
            foreach (DataRow row in columns.Rows)
            {
                // For Access, DATA_TYPE is the OleDbType number. Other dialects give a type name.
                var type = Convert.ToInt32(row["DATA_TYPE"], CultureInfo.InvariantCulture);
                Add(FenrinoBatchWriterService.Text(row["TABLE_NAME"]), FenrinoBatchWriterService.Text(row["COLUMN_NAME"]),
                    ColumnKindMapper.FromOleDbType(type), ColumnKindMapper.IsIntegerOleDbType(type),
                    row["CHARACTER_MAXIMUM_LENGTH"], row["ORDINAL_POSITION"], row["NUMERIC_SCALE"]);
            }
        }
        else
        {
            // MySQL's view lists every schema the account can see, so it is narrowed to the
            // connected database. Other dialects read the view unfiltered.
            var filter = connection.Dialect == FenrinoSqlDialect.MySql ? " WHERE TABLE_SCHEMA = DATABASE()" : string.Empty;
            await using var command = connection.CreateCommand(
                "SELECT TABLE_NAME, COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, ORDINAL_POSITION, NUMERIC_SCALE " +
                "FROM INFORMATION_SCHEMA.COLUMNS" + filter + " ORDER BY TABLE_NAME, ORDINAL_POSITION");
            command.CommandTimeout = CommandTimeoutSeconds;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var type = FenrinoBatchWriterService.Text(reader.GetValue(2));
                Add(FenrinoBatchWriterService.Text(reader.GetValue(0)), FenrinoBatchWriterService.Text(reader.GetValue(1)),
                    ColumnKindMapper.FromSqlTypeName(type), ColumnKindMapper.IsIntegerSqlTypeName(type),
                    reader.GetValue(3), reader.GetValue(4), reader.GetValue(5));
            }
        }

        return schema;
    }

    public async Task<QueryResult> ExecuteAsync(
        QueryDefinition query, FenrinoSchema schema, int maxRows, CancellationToken cancellationToken = default)
    {
        // One row beyond the cap tells whether the result was cut.
        var built = FenrinoSqlBuilder.Build(query, schema, maxRows + 1);
        // Elapsed covers opening the connection and loading the rows, not only the query.
        var clock = Stopwatch.StartNew();
        await using var connection = await OpenAsync(cancellationToken);
        var table = await RunAsync(connection, built, cancellationToken);
        // With maxRows 100 and 101 rows read, Truncated is true and the extra row is removed from
        // the end.
        var truncated = table.Rows.Count > maxRows;
        while (table.Rows.Count > maxRows)
            table.Rows.RemoveAt(table.Rows.Count - 1);
        return new QueryResult { Table = table, Sql = built.DisplaySql, Truncated = truncated, Elapsed = clock.Elapsed };
    }

    public async Task<int> ExportAsync(
        QueryDefinition query, FenrinoSchema schema, string filePath, CancellationToken cancellationToken = default)
    {
        // No row cap here, so the export holds every matching row.
        var built = FenrinoSqlBuilder.Build(query, schema);
        await using var connection = await OpenAsync(cancellationToken);
        var table = await RunAsync(connection, built, cancellationToken);
        return await ExportTableAsync(table, query.Name, filePath, cancellationToken);
    }

    public Task<int> ExportTableAsync(
        DataTable table, string sheetName, string filePath, CancellationToken cancellationToken = default)
    {
        // The extension match ignores case. Anything other than .csv, .xml or .xlsx throws before
        // a file is written.
        switch (Path.GetExtension(filePath).ToLowerInvariant())
        {
            case ".csv":
            {
                var text = new StringBuilder();
                // Dates with no time part print as dd/MM/yyyy, otherwise with seconds. A field
                // containing ';', a quote or a line break is quoted with inner quotes doubled,
                // e.g. a"b becomes "a""b".
                string Field(object? value)
                {
                    var cell = value is DateTime date
                        ? date.ToString(date.TimeOfDay == TimeSpan.Zero ? "dd/MM/yyyy" : "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture)
                        : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
                    return cell.IndexOfAny([';', '"', '\n', '\r']) >= 0 ? "\"" + cell.Replace("\"", "\"\"") + "\"" : cell;
                }

                // The header row uses column captions, which RunAsync sets to the query headers.
                text.AppendLine(string.Join(";", table.Columns.Cast<DataColumn>().Select(c => Field(c.Caption))));
                foreach (DataRow row in table.Rows)
                    text.AppendLine(string.Join(";", row.ItemArray.Select(Field)));
                // The byte-order mark lets Excel recognise the file as UTF-8.
                File.WriteAllText(filePath, text.ToString(), new UTF8Encoding(true));
                break;
            }
            case ".xml":
                // WriteXml needs a table name, so a blank one becomes "Consulta".
                table.TableName = string.IsNullOrWhiteSpace(table.TableName) ? "Consulta" : table.TableName;
                table.WriteXml(filePath, XmlWriteMode.WriteSchema);
                break;
            case ".xlsx":
            {
                using var workbook = new XLWorkbook();
                // Strips the characters Excel forbids in sheet names and cuts to its 31-character
                // limit. A name left empty falls back to "Consulta".
                var name = new string((string.IsNullOrWhiteSpace(sheetName) ? "Consulta" : sheetName)
                    .Where(c => c is not (':' or '\\' or '/' or '?' or '*' or '[' or ']')).ToArray()).Trim();
                var sheet = workbook.Worksheets.Add(name.Length == 0 ? "Consulta" : name.Length > 31 ? name[..31] : name);
                for (var c = 0; c < table.Columns.Count; c++)
                    sheet.Cell(1, c + 1).Value = table.Columns[c].Caption;
                for (var r = 0; r < table.Rows.Count; r++)
                {
                    for (var c = 0; c < table.Columns.Count; c++)
                    {
                        var value = table.Rows[r][c];
                        // Numeric types are written as double so the cells hold numbers. Any other
                        // type is written as its invariant text.
                        sheet.Cell(r + 2, c + 1).Value = value switch
                        {
                            DBNull or null => Blank.Value,
                            DateTime date => date,
                            bool flag => flag,
                            string text => text,
                            IConvertible number when value is decimal or double or float or int or long or short or byte
                                => number.ToDouble(CultureInfo.InvariantCulture),
                            _ => Convert.ToString(value, CultureInfo.InvariantCulture),
                        };
                    }
                }

                sheet.Row(1).Style.Font.Bold = true;
                // Widths are measured on the header plus at most 199 data rows, to bound the cost
                // on large results.
                sheet.Columns().AdjustToContents(1, Math.Min(table.Rows.Count + 1, 200));
                workbook.SaveAs(filePath);
                break;
            }
            default:
                throw new InvalidOperationException(
                    $"No se puede exportar a «{Path.GetExtension(filePath)}»: elige .xlsx, .csv o .xml.");
        }

        // The count is data rows only, without the header.
        return Task.FromResult(table.Rows.Count);
    }

    public async Task<IReadOnlyList<QueryDefinition>> ListSavedAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        var saved = new List<QueryDefinition>();
        // Rows whose JSON fails to parse are logged and skipped, so one bad row does not hide the
        // rest. The stored name replaces any name in the JSON.
        foreach (var (name, definition) in await FenrinoSisTable.ListAsync(connection, SavedTable, cancellationToken))
        {
            try
            {
                var query = JsonSerializer.Deserialize<QueryDefinition>(definition, JsonOptions);
                if (query is null) continue;
                query.Name = name;
                saved.Add(query);
            }
            catch (JsonException exception)
            {
                Log.Warning(exception, "Consultas: la consulta guardada {Name} no se pudo leer", name);
            }
        }

        return saved;
    }

    public async Task SaveAsync(QueryDefinition query, CancellationToken cancellationToken = default)
    {
        // The trimmed name is the row key, while the serialized JSON keeps the untrimmed name.
        // ListSavedAsync overwrites it with the key.
        var name = (query.Name ?? string.Empty).Trim();
        if (name.Length == 0) throw new InvalidOperationException("Ponle un nombre a la consulta.");
        await using var connection = await OpenAsync(cancellationToken);
        await FenrinoSisTable.SaveAsync(connection, SavedTable, name,
            JsonSerializer.Serialize(query, JsonOptions), cancellationToken);
    }

    public async Task DeleteAsync(string name, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // Trimmed the same way SaveAsync trims, so the key matches.
        await FenrinoSisTable.DeleteAsync(connection, SavedTable, name.Trim(), cancellationToken);
    }

    /// <summary>Ejecuta la consulta armada y nombra las columnas con sus encabezados.</summary>
    private static async Task<DataTable> RunAsync(FenrinoConnection connection, BuiltQuery built, CancellationToken cancellationToken)
    {
        var table = new DataTable("Consulta");
        try
        {
            await using var command = connection.CreateCommand(built.Sql, built.Parameters.ToArray());
            command.CommandTimeout = CommandTimeoutSeconds;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            table.Load(reader);
            // Load copies the database's keys and NOT NULLs; the file comparison adds rows without FENRINO values.
            table.Constraints.Clear();
            foreach (DataColumn column in table.Columns) column.AllowDBNull = true;
        }
        catch (DbException exception)
        {
            // Provider errors are logged with the display SQL and rethrown as
            // QueryValidationException carrying the provider message.
            Log.Warning(exception, "Consultas: FENRINO rechazó la consulta {Sql}", built.DisplaySql);
            throw new QueryValidationException("FENRINO no pudo ejecutar la consulta: " + exception.Message);
        }

        // Extra headers or extra columns are left as they are. A column is renamed only when no
        // other column already has that name, since column names must be unique. Otherwise only
        // the caption changes.
        for (var i = 0; i < table.Columns.Count && i < built.Headers.Count; i++)
        {
            table.Columns[i].Caption = built.Headers[i];
            if (!table.Columns.Contains(built.Headers[i]))
                table.Columns[i].ColumnName = built.Headers[i];
        }
        return table;
    }
}
