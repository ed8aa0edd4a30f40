using Solvedex.Application.Integrations;

namespace Solvedex.Application.Utilities.Queries;

public sealed class SchemaColumn
{
    public required string Name { get; init; }
    public ColumnKind Kind { get; init; }
    public int? Length { get; init; }
    public int Ordinal { get; init; }
    public bool IsInteger { get; init; }
    public int? Scale { get; init; }
}

public sealed class SchemaTable
{
    public required string Name { get; init; }
    public List<SchemaColumn> Columns { get; init; } = [];
    /// <summary>
    /// Column lookup ignores case, like the table lookup in FenrinoSchema.
    /// </summary>
    public SchemaColumn? Find(string column) =>
        Columns.FirstOrDefault(c => string.Equals(c.Name, column, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Catálogo de FENRINO. Solo estructura, nunca datos.
/// </summary>
public sealed class FenrinoSchema
{
    /// <summary>
    /// Table names are matched without regard to case.
    /// </summary>
    public Dictionary<string, SchemaTable> Tables { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public SchemaTable? Find(string table) => Tables.TryGetValue(table, out var t) ? t : null;

    /// <summary>
    /// Qué sintaxis acepta el servidor desde el que se tomó el catálogo.
    /// </summary>
    public FenrinoSqlDialect Dialect { get; init; }
}

public sealed class QueryJoin
{
    public string Alias { get; set; } = string.Empty;
    public string Table { get; set; } = string.Empty;
    public JoinKind Kind { get; set; } = JoinKind.Left;
    /// <summary>Alias del objeto ya incluido al que se une (no solo <c>t0</c>), para encadenar tablas.</summary>
    public string FromAlias { get; set; } = QueryDefinition.BaseAlias;
    public string FromColumn { get; set; } = string.Empty;
    public string ToColumn { get; set; } = string.Empty;
}

public sealed class QuerySelect
{
    public string Alias { get; set; } = QueryDefinition.BaseAlias;
    public string Column { get; set; } = string.Empty;
    public AggregateFunction Aggregate { get; set; }

    public static string AggregateLabel(AggregateFunction function) => function switch
    {
        AggregateFunction.Sum => "Suma",
        AggregateFunction.Count => "Cantidad",
        AggregateFunction.Average => "Promedio",
        AggregateFunction.Min => "Mínimo",
        AggregateFunction.Max => "Máximo",
        _ => string.Empty,
    };
}

public sealed class QueryFilter
{
    public string Alias { get; set; } = QueryDefinition.BaseAlias;
    public string Column { get; set; } = string.Empty;
    public FilterOperator Operator { get; set; }
    public string Value { get; set; } = string.Empty;
    /// <summary>
    /// Used only by the Between operator; ignored otherwise.
    /// </summary>
    public string Value2 { get; set; } = string.Empty;   // segundo valor para «Between»

    /// <summary>Tope de valores admitidos por «En lista», para que la consulta no se vuelva inmanejable.</summary>
    public const int MaxListValues = 1000;

    /// <summary>
    /// Separa un texto de valores libres (tipear o pegar desde Excel) en su lista: separa por punto y
    /// coma, tabulador o salto de línea y descarta vacíos y repetidos. Un solo valor da una lista de uno.
    /// </summary>
    public static IReadOnlyList<string> SplitList(string? text)
    {
        // Null, empty or blank text gives an empty list, not a list with one empty value.
        if (string.IsNullOrWhiteSpace(text)) return [];
        // Repeats are dropped ignoring case, keeping the first spelling, e.g. "a;A;b" gives "a"
        // and "b".
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var values = new List<string>();
        foreach (var part in text.Split([';', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var value = part.Trim();
            if (value.Length > 0 && seen.Add(value)) values.Add(value);
        }
        return values;
    }
}

public sealed class QuerySort
{
    public string Alias { get; set; } = QueryDefinition.BaseAlias;
    public string Column { get; set; } = string.Empty;
    public bool Descending { get; set; }
}

public sealed class QueryDefinition
{
    public const string BaseAlias = "t0";
    public string Name { get; set; } = "Nueva consulta";
    public string BaseTable { get; set; } = string.Empty;
    public List<QueryJoin> Joins { get; set; } = [];
    public List<QuerySelect> Columns { get; set; } = [];
    public List<QueryFilter> Filters { get; set; } = [];
    /// <summary>
    /// True joins the filters with AND; false joins them with OR.
    /// </summary>
    public bool MatchAll { get; set; } = true;
    public List<QuerySort> Sorts { get; set; } = [];
    /// <summary>
    /// Null means no row limit.
    /// </summary>
    public int? Limit { get; set; }
}

public sealed class BuiltQuery
{
    public required string Sql { get; init; }
    public required IReadOnlyList<object> Parameters { get; init; }
    public required IReadOnlyList<string> Headers { get; init; }
    public required string DisplaySql { get; init; }
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}

public sealed class QueryValidationException : Exception
{
    public QueryValidationException(string message) : base(message) { }
}
