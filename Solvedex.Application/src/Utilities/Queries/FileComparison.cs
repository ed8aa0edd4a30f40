using System.Data;
using System.Globalization;
using Solvedex.Application.Utilities.SalesImport;

namespace Solvedex.Application.Utilities.Queries;

/// <summary>
/// Cruza el resultado de FENRINO contra el archivo adjunto y devuelve la misma grilla enriquecida
/// con columnas propias de Solvedex («Cruce», y los valores del archivo junto a los de FENRINO).
///
/// Se hace <b>en memoria con .NET</b>. Una clave vacía no coincide con nada: nunca se mezclan
/// claves en blanco.
/// </summary>
public sealed class FileComparisonResult
{
    public required DataTable Table { get; init; }
    public int Matched { get; init; }
    public int AmountDifferences { get; init; }
    public int OnlyInFile { get; init; }
    public int OnlyInFenrino { get; init; }

    public string Summary =>
        $"Cruce con el archivo: {Matched:N0} coinciden · {AmountDifferences:N0} con diferencia de monto · " +
        $"{OnlyInFile:N0} solo en el archivo · {OnlyInFenrino:N0} solo en FENRINO";
}

public static class FileComparison
{
    public const string StatusMatched = "Coincide";
    public const string StatusAmountDifference = "Diferencia de monto";
    public const string StatusOnlyInFile = "Solo en el archivo";
    public const string StatusOnlyInFenrino = "Solo en FENRINO";

    public static FileComparisonResult Compare(
        DataTable result, int keyColumn, int? amountColumn, AttachedTable file, int fileKeyColumn, int? fileAmountColumn)
    {
        // Suma del archivo por clave normalizada + primera fila donde aparece (para mostrarla).
        var fileTotals = new Dictionary<string, (decimal Amount, int Row, string Key)>(StringComparer.Ordinal);
        for (var i = 0; i < file.Rows.Count; i++)
        {
            var raw = file.Cell(i, fileKeyColumn).Trim();
            var key = NormalizeKey(raw);
            if (key.Length == 0) continue;   // clave en blanco no coincide con nada
            // Amounts are summed as absolute values, so a credit of -50 and a debit of 50 both add
            // 50 to the key.
            var amount = fileAmountColumn is { } fc ? Math.Abs(ParseAmount(file.Cell(i, fc))) : 0m;
            // Later rows with the same key add to the amount but keep the first row's index and
            // raw key text for display.
            fileTotals[key] = fileTotals.TryGetValue(key, out var current)
                ? (current.Amount + amount, current.Row, current.Key)
                : (amount, i, raw);
        }

        // Suma de FENRINO por clave normalizada.
        var resultTotals = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (DataRow row in result.Rows)
        {
            // Both sides must go through NormalizeKey so "FAC-001234" in the file meets "FAC-1234"
            // in FENRINO.
            var key = NormalizeKey(Convert.ToString(row[keyColumn], CultureInfo.InvariantCulture));
            if (key.Length == 0) continue;
            var amount = amountColumn is { } ac ? Math.Abs(ToDecimal(row[ac])) : 0m;
            resultTotals[key] = resultTotals.TryGetValue(key, out var current) ? current + amount : amount;
        }

        // Clone copies columns only; rows are added below, so the original result is left
        // untouched.
        var table = result.Clone();
        var statusColumn = AddColumn(table, "Cruce", typeof(string));
        var fileKeyCol = AddColumn(table, "Archivo: " + file.Headers[fileKeyColumn], typeof(string));
        var fileAmountCol = fileAmountColumn is { } fa ? AddColumn(table, "Archivo: " + file.Headers[fa], typeof(decimal)) : null;
        // The difference column exists only when both amount columns were given; without it every
        // key match counts as a match.
        var diffColumn = fileAmountColumn is not null && amountColumn is not null
            ? AddColumn(table, "Diferencia (FENRINO − archivo)", typeof(decimal)) : null;

        int matched = 0, differences = 0, onlyFenrino = 0;
        var seenKeys = new HashSet<string>(StringComparer.Ordinal);

        foreach (DataRow row in result.Rows)
        {
            var newRow = table.NewRow();
            // Pads the copied values with nulls for the added comparison columns so ItemArray
            // length equals the new column count.
            newRow.ItemArray = row.ItemArray.Concat(new object[table.Columns.Count - result.Columns.Count]).ToArray();

            var key = NormalizeKey(Convert.ToString(row[keyColumn], CultureInfo.InvariantCulture));
            string status;
            if (key.Length > 0 && fileTotals.TryGetValue(key, out var file_))
            {
                // Uses the FENRINO total for the key, not this row's amount, so every row sharing
                // a key shows the same difference.
                var diff = resultTotals[key] - file_.Amount;
                // Differences under one cent count as a match, e.g. 100.004 vs 100.00.
                status = diffColumn is not null && Math.Abs(diff) >= 0.01m ? StatusAmountDifference : StatusMatched;
                newRow[fileKeyCol] = file_.Key;
                if (fileAmountCol is not null) newRow[fileAmountCol] = file_.Amount;
                if (diffColumn is not null) newRow[diffColumn] = diff;
                // Each key is counted once even when several FENRINO rows share it; every row is
                // still marked.
                if (seenKeys.Add(key)) { if (status == StatusMatched) matched++; else differences++; }
            }
            else
            {
                status = StatusOnlyInFenrino;
                // Blank keys are counted per row, since they are never merged; non-blank keys only
                // once.
                if (key.Length == 0 || seenKeys.Add(key)) onlyFenrino++;
            }
            newRow[statusColumn] = status;
            table.Rows.Add(newRow);
        }

        var onlyFile = 0;
        foreach (var (key, file_) in fileTotals)
        {
            // A file key present in FENRINO was already shown on the FENRINO rows, so only
            // unmatched keys get their own row.
            if (resultTotals.ContainsKey(key)) continue;
            onlyFile++;
            var newRow = table.NewRow();
            newRow[statusColumn] = StatusOnlyInFile;
            newRow[fileKeyCol] = file_.Key;
            if (fileAmountCol is not null) newRow[fileAmountCol] = file_.Amount;
            table.Rows.Add(newRow);
        }

        return new FileComparisonResult
        {
            Table = table,
            Matched = matched,
            AmountDifferences = differences,
            OnlyInFile = onlyFile,
            OnlyInFenrino = onlyFenrino,
        };
    }

    private static DataColumn AddColumn(DataTable table, string caption, Type type)
    {
        // Nombre interno único; el encabezado visible va en el caption.
        var column = table.Columns.Add("x" + table.Columns.Count, type);
        column.Caption = caption;
        return column;
    }

    /// <summary>
    /// Clave comparable: mayúsculas, sin espacios; números como tales (sin ceros a la izquierda).
    /// Vacío para clave en blanco, que nunca coincide con nada.
    /// </summary>
    public static string NormalizeKey(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var trimmed = new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

        // Numérica: «1234», «077.5000», «-12.00» → su valor, independiente de ceros.
        if (trimmed.Any(char.IsAsciiDigit)
            && trimmed.All(c => char.IsAsciiDigit(c) || c is '-' or '.')
            && trimmed.Count(c => c == '.') <= 1
            && trimmed.LastIndexOf('-') <= 0
            && decimal.TryParse(trimmed,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var numeric))
            return numeric.ToString("0.##########", CultureInfo.InvariantCulture);

        // Alfanumérica: «FAC-001234» y «FAC-1234» son la misma factura.
        var parts = trimmed.Split('-');
        for (var i = 0; i < parts.Length; i++)
            if (parts[i].Length > 0 && parts[i].All(char.IsAsciiDigit))
            {
                var digits = parts[i].TrimStart('0');
                parts[i] = digits.Length == 0 ? "0" : digits;
            }
        return string.Join('-', parts);
    }

    /// <summary>Interpreta un monto del archivo; cero si no se puede leer.</summary>
    private static decimal ParseAmount(string text) =>
        SalesValueParser.Amount(text, out _) ?? 0m;

    /// <summary>
    /// Unreadable or unlisted types give 0, so they add nothing to a key's total instead of failing
    /// the comparison.
    /// </summary>
    private static decimal ToDecimal(object? value) => value switch
    {
        null or DBNull => 0m,
        decimal d => d,
        double d => (decimal)d,
        float f => (decimal)f,
        int or long or short or byte => Convert.ToDecimal(value, CultureInfo.InvariantCulture),
        string s => SalesValueParser.Amount(s, out _) ?? 0m,
        _ => 0m,
    };
}
