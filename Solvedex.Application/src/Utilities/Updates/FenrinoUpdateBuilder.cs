using System.Globalization;
using Solvedex.Application.Integrations;
using Solvedex.Application.Utilities.Queries;
using Solvedex.Application.Utilities.SalesImport;

namespace Solvedex.Application.Utilities.Updates;

/// <summary>
/// Construye una consulta <c>UPDATE</c> sobre una tabla de FENRINO desde una definición guardada y deja
/// todo lo que hace falta para aplicarla y deshacerla: exactamente las filas que serán tocadas y, para
/// cada una, el valor anterior exacto de las columnas que se van a cambiar.
/// </summary>
/// <remarks>
/// El UPDATE usa siempre el alias <c>t0</c> para la tabla. Así el constructor de filtros de
/// <see cref="FenrinoSqlBuilder"/> sirve tal cual y las columnas se califican siempre con el alias, de
/// modo que ningún filtro puede escaparse de la tabla que se actualiza.
/// </remarks>
public static class FenrinoUpdateBuilder
{
    private const string Alias = "t0";

    /// <summary>Fecha que FENRINO guarda cuando una columna Date está vacía.</summary>
    public static readonly DateTime EmptyDate = new(1970, 1, 1);

    public static BuiltUpdate Build(UpdateDefinition definition, FenrinoSchema schema)
    {
        var dialect = schema.Dialect;

        if (string.IsNullOrWhiteSpace(definition.Table))
        {
            throw new QueryValidationException("Elige la tabla a actualizar.");
        }

        var table = schema.Find(definition.Table)
            ?? throw new QueryValidationException($"La tabla «{definition.Table}» no existe en esta base de FENRINO.");

        if (FenrinoUpdatePolicy.TableBlockReason(table.Name) is { } tableBlock)
        {
            throw new QueryValidationException(
                $"«{FenrinoCatalog.FriendlyTableName(table.Name)}» no se puede actualizar desde Solvedex. {tableBlock}");
        }

        if (definition.Assignments.Count == 0)
        {
            throw new QueryValidationException("Agrega al menos un cambio: qué columna y a qué valor.");
        }

        var newValues = new List<UpdateNewValue>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var assignment in definition.Assignments)
        {
            if (string.IsNullOrWhiteSpace(assignment.Column))
            {
                throw new QueryValidationException("Hay un cambio sin columna elegida.");
            }

            var column = table.Find(assignment.Column)
                ?? throw new QueryValidationException($"La columna «{assignment.Column}» no existe en {table.Name}.");

            // Duplicates are compared on the schema name, ignoring case, so "debe" and "DEBE"
            // count as the same column.
            if (!seen.Add(column.Name))
            {
                throw new QueryValidationException($"La columna «{column.Name}» está dos veces en los cambios.");
            }

            var protection = FenrinoUpdatePolicy.Classify(table.Name, column.Name);
            if (protection == ColumnProtection.Blocked)
            {
                throw new QueryValidationException(
                    $"«{column.Name}» está bloqueada: {FenrinoUpdatePolicy.Reason(table.Name, column.Name)}");
            }

            // Text columns with no known length or a length above 255 are treated as memos and
            // refused, so that a snapshot can always hold the exact old value. A column of length
            // 0 or null is refused here as well.
            if (column.Kind == ColumnKind.Text && column.Length is not (> 0 and <= 255))
            {
                throw new QueryValidationException(
                    $"«{column.Name}» es un texto largo (memo): no se puede actualizar con la garantía de poder deshacer.");
            }

            newValues.Add(PerRowOrConstant(dialect, table, column, assignment, protection));
        }

        if (definition.Filters.Count == 0)
        {
            throw new QueryValidationException(
                "Agrega al menos un filtro: una actualización nunca se aplica a toda la tabla.");
        }

        // Every filter must use the alias t0, and the tables map passed to the filter builder
        // holds only t0. A filter that names any other alias is rejected before any SQL is built.
        if (definition.Filters.Any(f => !string.Equals(f.Alias, Alias, StringComparison.Ordinal)))
        {
            throw new QueryValidationException("Los filtros deben ser sobre la tabla que se actualiza.");
        }

        var tables = new Dictionary<string, SchemaTable>(StringComparer.OrdinalIgnoreCase) { [Alias] = table };

        var whereParams = new List<object?>();
        // whereParams belongs only to CountSql and SnapshotSql. It must not be merged with
        // UpdateParameters, because those queries have no SET markers ahead of the filters.
        var where = FenrinoSqlBuilder.BuildWhereClause(dialect, definition.Filters, tables, whereParams, definition.MatchAll);

        // Un parámetro por cambio de valor constante, en orden de aparición. La copia entre columnas va en SQL.
        var setParameters = new List<object?>();
        // This first SET build only fills setParameters. The WHERE is rebuilt right after into the
        // same list, so UpdateParameters holds the SET values first and then the filter values, in
        // the order of their markers.
        var setItems = SetItems(dialect, newValues, setParameters, groupValues: null);

        // Los filtros se vuelven a armar sobre la lista del SET para que sus parámetros sigan a los
        // de los cambios.
        var updateWhere = FenrinoSqlBuilder.BuildWhereClause(dialect, definition.Filters, tables, setParameters, definition.MatchAll);

        var quotedTable = FenrinoSqlBuilder.QuoteName(dialect, table.Name);
        var setClause = string.Join(", ", setItems);

        // SQL Server pide el alias en un FROM; en los demás va directamente después del nombre de la tabla.
        var updateSql = dialect == FenrinoSqlDialect.SqlServer
            ? $"UPDATE {Alias} SET {setClause}\nFROM {quotedTable} AS {Alias}\nWHERE {updateWhere}"
            : $"UPDATE {quotedTable} AS {Alias} SET {setClause}\nWHERE {updateWhere}";

        // Every column of the table goes into the snapshot, in ordinal order, not just the changed
        // ones. Each snapshot row can then be matched to its prior state column by column.
        var snapshotColumns = table.Columns.OrderBy(c => c.Ordinal).ToList();

        var countSql = $"SELECT COUNT(*) FROM {quotedTable} AS {Alias} WHERE {where}";
        var totalCountSql = $"SELECT COUNT(*) FROM {quotedTable} AS {Alias}";
        var snapshotSql = $"SELECT {string.Join(", ", snapshotColumns.Select(c => $"{Alias}.{FenrinoSqlBuilder.QuoteName(dialect, c.Name)}"))}"
            + $"\nFROM {quotedTable} AS {Alias}\nWHERE {where}";

        return new BuiltUpdate
        {
            Dialect = dialect,
            Table = table.Name,
            NewValues = newValues,
            UpdateSql = updateSql,
            UpdateParameters = setParameters,
            CountSql = countSql,
            TotalCountSql = totalCountSql,
            SnapshotSql = snapshotSql,
            WhereParameters = whereParams,
            SnapshotColumns = snapshotColumns,
            DisplaySql = FenrinoSqlBuilder.ToDisplaySql(dialect, updateSql, setParameters),
            Description = Describe(table.Name, newValues),
            Definition = definition,
            Schema = schema,
        };
    }

    /// <summary>
    /// UPDATE para un grupo de filas que comparten los mismos valores anteriores, con los parámetros
    /// en el orden de sus marcadores.
    /// </summary>
    /// <remarks>
    /// <see cref="BuiltUpdate.UpdateSql"/> se construye una vez y no puede calcular el valor de los
    /// cambios que quitan un carácter, porque depende de cada fila; por eso aquí el SET se arma con
    /// los valores del grupo.
    /// </remarks>
    public static (string Sql, IReadOnlyList<object?> Parameters) BuildGroupUpdate(BuiltUpdate built, IReadOnlyDictionary<string, object?> before)
    {
        if (built.Definition is null || built.Schema is null)
        {
            throw new InvalidOperationException("La actualización no trae su definición.");
        }

        var dialect = built.Dialect;
        // The table is looked up again in the schema stored with the built update, and its result
        // is used without a null check.
        var table = built.Schema.Find(built.Table);
        var tables = new Dictionary<string, SchemaTable>(StringComparer.OrdinalIgnoreCase) { [Alias] = table };
        var parameters = new List<object?>();
        var setItems = SetItems(dialect, built.NewValues, parameters, before);
        var where = FenrinoSqlBuilder.BuildWhereClause(dialect, built.Definition.Filters, tables, parameters, built.Definition.MatchAll);

        // Se exige además el valor anterior de cada columna por quitar un carácter: así solo cambian
        // las filas de este grupo y repetir el cambio no las vuelve a tocar.
        var backup = new List<string>();
        foreach (var value in built.NewValues.Where(v => v.Mode == UpdateMode.RemoveDigitAt))
        {
            var quoted = "t0." + FenrinoSqlBuilder.QuoteName(dialect, value.Column);
            // The indexer throws if the group dictionary lacks the column. Callers must pass a
            // before-value for every RemoveDigitAt column.
            var raw = before[value.Column];
            // DBNull from the reader becomes null so it is handled like the other parameters.
            // Whatever that null compares to in the WHERE is decided by the database.
            parameters.Add(raw is DBNull ? null : raw);
            // The default dialect uses positional "?" markers; the others use "@pN", where N is
            // the parameter's index in the shared list. Because of this, the list order must match
            // the order in which the markers appear in the text.
            backup.Add($"{quoted} = {(dialect == default(FenrinoSqlDialect) ? "?" : "@p" + (parameters.Count - 1))}");
        }

        var quotedTable = FenrinoSqlBuilder.QuoteName(dialect, table.Name);
        var setClause = string.Join(", ", setItems);
        // This join assumes at least one RemoveDigitAt value. With none, backup is empty and the
        // WHERE ends in a dangling " AND ".
        var fullWhere = where + " AND " + string.Join(" AND ", backup);

        var sql = dialect == FenrinoSqlDialect.SqlServer
            ? $"UPDATE {Alias} SET {setClause}\nFROM {quotedTable} AS {Alias}\nWHERE {fullWhere}"
            : $"UPDATE {quotedTable} AS {Alias} SET {setClause}\nWHERE {fullWhere}";
        return (sql, parameters);
    }

    /// <summary>
    /// Los cambios de un SET en su orden. Con <paramref name="groupValues"/> los que quitan un carácter
    /// se calculan a partir de los valores de ese grupo; sin él quedan como un comentario sobre la
    /// misma columna y sirven para mostrar la consulta en la vista previa.
    /// </summary>
    private static List<string> SetItems(FenrinoSqlDialect dialect, IReadOnlyList<UpdateNewValue> values,
        List<object?> parameters, IReadOnlyDictionary<string, object?>? groupValues)
    {
        var items = new List<string>();
        foreach (var value in values)
        {
            var quoted = "t0." + FenrinoSqlBuilder.QuoteName(dialect, value.Column);

            switch (value.Mode)
            {
                case UpdateMode.CopyFromColumn:
                    // Sin parámetro: el valor se copia en el SQL, así sale igual en la vista previa y
                    // en la ejecución.
                    items.Add($"{quoted} = {Alias}.{FenrinoSqlBuilder.QuoteName(dialect, value.SourceColumn!)}");
                    continue;
                // With no group values, the preview shows the column assigned to itself with a
                // note. No parameter is added, so the preview's markers stay aligned with the
                // constant changes.
                case UpdateMode.RemoveDigitAt when groupValues is null:
                    items.Add($"{quoted} = /* {value.Column} sin el carácter {value.Position} */ {quoted}");
                    continue;
            }

            // In this branch, groupValues is non-null whenever the mode is RemoveDigitAt, because
            // the null case returned above.
            var final = value.Mode == UpdateMode.RemoveDigitAt
                ? value.ComputeAfter(column => groupValues![column])
                : value.Value;
            parameters.Add(final);
            items.Add($"{quoted} = {(dialect == default(FenrinoSqlDialect) ? "?" : "@p" + (parameters.Count - 1))}");
        }

        return items;
    }

    /// <summary>
    /// Resuelve un cambio. <c>CopyFromColumn</c> no guarda un valor: el valor nuevo de cada fila es, por
    /// definición, el de la columna de origen de esa fila y se copia en el mismo SQL.
    /// </summary>
    private static UpdateNewValue PerRowOrConstant(FenrinoSqlDialect dialect, SchemaTable table, SchemaColumn column,
        UpdateAssignment assignment, ColumnProtection protection)
    {
        var label = table.Name + "." + column.Name;

        switch (assignment.Mode)
        {
            case UpdateMode.CopyFromColumn:
            {
                var sourceName = (assignment.Value ?? string.Empty).Trim();
                if (sourceName.Length == 0)
                {
                    throw new QueryValidationException($"«{label}»: escribe el nombre de la columna de la que se copia el valor (ej. FECHA).");
                }

                var source = table.Find(sourceName)
                    ?? throw new QueryValidationException($"«{label}»: la columna «{sourceName}» no existe en {table.Name}.");
                if (string.Equals(source.Name, column.Name, StringComparison.OrdinalIgnoreCase))
                {
                    throw new QueryValidationException($"«{label}»: la columna de origen es la misma.");
                }

                if (source.Kind != column.Kind)
                {
                    throw new QueryValidationException($"«{label}» y «{source.Name}» son de tipos distintos: no se puede copiar.");
                }

                // The copy is accepted only when both lengths are known and the source fits in the
                // destination. For example, copying a source of length 20 into a destination of
                // length 10 is refused, even if the current data is shorter.
                if (column.Kind == ColumnKind.Text
                    && !(source.Length is > 0 && column.Length is not null && source.Length <= column.Length))
                {
                    throw new QueryValidationException(
                        $"«{source.Name}» puede ser más largo que «{label}»: no se copia para no cortar textos.");
                }

                if (column.Kind == ColumnKind.Number && column.IsInteger && !source.IsInteger)
                {
                    throw new QueryValidationException($"«{label}» es entera y «{source.Name}» admite decimales: no se copia.");
                }

                return new UpdateNewValue(column.Name, column.Kind, Value: null, protection)
                {
                    Mode = UpdateMode.CopyFromColumn, SourceColumn = source.Name,
                };
            }
            case UpdateMode.RemoveDigitAt:
            {
                if (column.Kind != ColumnKind.Number)
                {
                    throw new QueryValidationException(
                        $"«{label}» no es numérica: «quitar un carácter» es para columnas como DEBE o HABER.");
                }

                // NumberStyles.None rejects signs, spaces and thousand separators, so only plain
                // digits are accepted. The position is 1-based and counts from the left, within
                // 1..30.
                if (!int.TryParse((assignment.Value ?? string.Empty).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var position)
                    || position is < 1 or > 30)
                {
                    throw new QueryValidationException(
                        $"«{label}»: escribe la posición del carácter a quitar (1 = el primero de la izquierda, incluido el signo menos).");
                }

                // Decimals is 0 for integer columns. Otherwise it is the column scale when that is
                // within 0..8, and 2 when the scale is unknown or out of range.
                var decimals = column.IsInteger ? 0 : column.Scale is >= 0 and <= 8 ? column.Scale.Value : 2;
                return new UpdateNewValue(column.Name, column.Kind, Value: null, protection)
                    { Mode = UpdateMode.RemoveDigitAt, Position = position, Decimals = decimals };
            }
        }

        return new UpdateNewValue(column.Name, column.Kind, NewValue(dialect, table, column, assignment), protection)
            { Mode = assignment.Mode };
    }

    private static object NewValue(FenrinoSqlDialect dialect, SchemaTable table, SchemaColumn column, UpdateAssignment assignment)
    {
        var label = table.Name + "." + column.Name;

        if (assignment.Mode is UpdateMode.SetEmpty)
        {
            return column.Kind switch
            {
                ColumnKind.Number => 0m,
                // FENRINO guarda Date al 1/1/1970 cuando no lleva fecha.
                ColumnKind.Date => EmptyDate,
                ColumnKind.Boolean => false,
                _ => Pad(dialect, column, string.Empty),
            };
        }

        var text = assignment.Value ?? string.Empty;

        switch (column.Kind)
        {
            case ColumnKind.Number:
            {
                var number = ParseStrictNumber(text)
                    ?? throw new QueryValidationException(
                        $"«{label}»: escribe un número con punto decimal y sin separador de miles (ej. 1500.50 o -20). Para dejarla en cero usa «Dejar vacío».");

                if (column.IsInteger && number != decimal.Truncate(number))
                {
                    throw new QueryValidationException($"«{label}» es entera: no admite decimales.");
                }

                // This checks the scale only when it is within 0..28, the range decimal.Round
                // accepts. For example, with scale 2, 1.005 is rejected and 1.50 is accepted.
                if (column.Scale is >= 0 and <= 28 && decimal.Round(number, column.Scale!.Value) != number)
                {
                    throw new QueryValidationException($"«{label}» admite hasta {column.Scale} decimales.");
                }

                return number;
            }
            case ColumnKind.Date:
            {
                return SalesValueParser.Date(text) ?? throw new QueryValidationException(
                    $"«{label}»: escribe una fecha dd/mm/aaaa. Para dejarla vacía usa «Dejar vacío».");
            }
            case ColumnKind.Boolean:
            {
                return SalesColumnAutoMapper.NormalizeHeader(text) switch
                {
                    "SI" or "TRUE" or "VERDADERO" or "1" or "S" => true,
                    "NO" or "FALSE" or "FALSO" or "0" or "N" => false,
                    _ => throw new QueryValidationException($"«{label}»: escribe sí o no."),
                };
            }
            default:
            {
                var value = text.TrimEnd();
                if (value.Length == 0)
                {
                    throw new QueryValidationException(
                        $"«{label}»: escribe el valor nuevo. Para dejarla en blanco usa «Dejar vacío».");
                }

                // The length check applies only to lengths between 1 and 8000. Values for columns
                // of unknown or larger length are not measured. Trailing spaces are trimmed before
                // counting.
                if (column.Length is > 0 and <= 8000 && value.Length > column.Length)
                {
                    throw new QueryValidationException($"«{label}» admite hasta {column.Length} caracteres y escribiste {value.Length}.");
                }

                return Pad(dialect, column, value);
            }
        }
    }

    /// <summary>
    /// Completa hasta el largo de la columna un texto que no lo llena: FENRINO guarda las cadenas en
    /// longitud fija. Campos de largo mayor a 255 son memos, que este flujo no toca.
    /// </summary>
    public static string Pad(FenrinoSqlDialect dialect, SchemaColumn column, string value)
    {
        // The value is padded only for fixed-length columns of up to 255 characters. A longer
        // value passes through unchanged and is never cut here. For example, with a length of 5,
        // "AB" becomes "AB   ".
        return column.Length is > 0 and <= 255 && value.Length < column.Length
            ? value.PadRight(column.Length.Value)
            : value;
    }

    /// <summary>
    /// Número exacto: solo dígitos y un punto decimal, con signo opcional al inicio. Sin separador de
    /// miles: acá una coma es un error de lectura, no un decimal.
    /// </summary>
    public static decimal? ParseStrictNumber(string text)
    {
        var s = text.Trim();
        if (s.Length == 0)
        {
            return null;
        }

        var negative = s[0] == '-';
        if (negative || s[0] == '+')
        {
            // Spaces between the sign and the digits are allowed, so "- 20" reads as -20. A second
            // sign is rejected by the character check below.
            s = s[1..].TrimStart();
        }

        if (s.Length == 0)
        {
            return null;
        }

        // Rechaza ".", "5.", ".5" y doble punto.
        if (s.Count(c => c == '.') > 1 || s.Any(c => !char.IsAsciiDigit(c) && c != '.') || s[0] == '.' || s[^1] == '.')
        {
            return null;
        }

        // The sign has already been removed from s, so AllowDecimalPoint is enough. An overflow
        // beyond the decimal range makes TryParse fail and returns null.
        return decimal.TryParse(s, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number)
            ? negative ? -number : number
            : null;
    }

    private static string Describe(string table, IReadOnlyList<UpdateNewValue> values)
    {
        var sets = new System.Text.StringBuilder();
        foreach (var value in values)
        {
            if (sets.Length > 0)
            {
                sets.Append("; ");
            }

            sets.Append(value.Column).Append(value.Mode switch
            {
                UpdateMode.CopyFromColumn => " = columna " + value.SourceColumn,
                UpdateMode.RemoveDigitAt => $": quitar el carácter {value.Position}",
                _ => " = " + DisplayValue(value.Value),
            });
        }

        sets.Append(" en ").Append(FenrinoCatalog.FriendlyTableName(table));
        return sets.ToString();
    }

    public static string DisplayValue(object? value) => value switch
    {
        null => "(vacío)",
        // El relleno de largo fijo no es parte del valor elegido por el usuario.
        string s when s.Trim().Length == 0 => "(en blanco)",
        string s => "«" + s.TrimEnd() + "»",
        DateTime d when d.Date == EmptyDate => "(fecha vacía)",
        DateTime d => d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
        decimal d => d.ToString("#,##0.########", CultureInfo.InvariantCulture),
        bool b => b ? "sí" : "no",
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty,
    };
}
