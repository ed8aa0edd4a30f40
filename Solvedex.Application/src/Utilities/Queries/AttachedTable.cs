using System.Text;

namespace Solvedex.Application.Utilities.Queries;

/// <summary>
/// El archivo que el operador le muestra a la IA para que la consulta cruce sus filas con FENRINO.
///
/// Guarda los encabezados y las filas leídas del archivo; a la IA solo se le envía el
/// <see cref="Summary"/>, con los encabezados y una <b>muestra</b> de las primeras filas.
/// </summary>
public sealed class AttachedTable
{
    /// <summary>
    /// Only this many rows go into the prompt summary; every row stays in Rows for the comparison.
    /// </summary>
    public const int SampleRows = 5;

    /// <summary>Nombre de archivo mostrado al operador.</summary>
    public string FileName { get; init; } = string.Empty;

    /// <summary>Cómo se leyó: "Excel", "CSV", "XML", "Portapapeles", etc.</summary>
    public string SourceKind { get; init; } = string.Empty;

    /// <summary>Encabezados tal como vienen del archivo (ya recortados).</summary>
    public IReadOnlyList<string> Headers { get; init; } = [];

    /// <summary>Filas ya parseadas a texto; se muestran como muestra en el resumen.</summary>
    public IReadOnlyList<IReadOnlyList<string>> Rows { get; init; } = [];

    /// <summary>Avisos del lector (p. ej. «mezcla decimales y números de serie»).</summary>
    public IReadOnlyList<string> Notes { get; init; } = [];

    /// <summary>
    /// Match is case-insensitive and ignores surrounding spaces on both sides; returns -1 when no
    /// header matches, which Cell then treats as an empty cell.
    /// </summary>
    public int ColumnIndex(string header)
    {
        for (var i = 0; i < Headers.Count; i++)
            if (string.Equals(Headers[i].Trim(), header.Trim(), StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    /// <summary>
    /// A column past the end of a short row, or -1, gives an empty string instead of throwing; the
    /// row index is not checked.
    /// </summary>
    public string Cell(int row, int column) =>
        column < 0 || column >= Rows[row].Count ? string.Empty : Rows[row][column];

    /// <summary>Valores distintos (no vacíos) de una columna, para los filtros en lista.</summary>
    public IReadOnlyList<string> DistinctValues(int column)
    {
        // Keeps the first spelling seen, so "abc" then "ABC" lists only "abc", in file order.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<string>();
        for (var i = 0; i < Rows.Count; i++)
        {
            var v = Cell(i, column).Trim();
            if (v.Length > 0 && set.Add(v)) list.Add(v);
        }
        return list;
    }

    /// <summary>Texto de muestra que se incorpora al prompt de la IA.</summary>
    public string Summary()
    {
        // Cells longer than 60 characters become their first 57 plus an ellipsis, to keep the
        // prompt short.
        static string Clip(string value) => value.Length > 60 ? value[..57] + "…" : value;

        var sb = new StringBuilder();
        sb.Append("Archivo adjunto: «").Append(FileName).Append("» (")
          .Append(SourceKind).Append(", ").Append(Rows.Count.ToString("N0", System.Globalization.CultureInfo.InvariantCulture))
          .Append(" filas).\n");
        sb.Append("Columnas: ").Append(string.Join(" | ", Headers)).Append('\n');
        // With fewer rows than SampleRows the count shown is the real row count, e.g. 3 rows reads
        // "Primeras 3".
        sb.Append($"Primeras {Math.Min(SampleRows, Rows.Count)} filas de muestra (el resto no se envía):\n");
        foreach (var row in Rows.Take(SampleRows))
            sb.Append("- ").Append(string.Join(" | ", row.Select(Clip))).Append('\n');
        return sb.ToString();
    }
}

/// <summary>
/// Cómo usa la consulta el archivo adjunto: qué columna del archivo se cruza con qué columna de FENRINO
/// y, si las hay, las columnas de monto de cada lado.
/// </summary>
public sealed class AiFileUse
{
    public AiFileUseMode Mode { get; set; }
    public string FileColumn { get; set; } = string.Empty;
    public string Alias { get; set; } = QueryDefinition.BaseAlias;
    public string Column { get; set; } = string.Empty;
    public string FileAmountColumn { get; set; } = string.Empty;
    public string AmountAlias { get; set; } = QueryDefinition.BaseAlias;
    public string AmountColumn { get; set; } = string.Empty;

    /// <summary>
    /// Amounts are compared only when both the file side and the FENRINO side name a column; one
    /// alone is ignored.
    /// </summary>
    public bool HasAmounts => FileAmountColumn.Length > 0 && AmountColumn.Length > 0;
}
