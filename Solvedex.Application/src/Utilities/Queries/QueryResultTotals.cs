/*
 * Finds the amount columns of an already executed DataTable, sums them and formats the sums as one
 * text line. Compute keeps a column only if its data type is numeric and its header matches the
 * money-keyword pattern, then adds up the numeric cells of that column. Describe takes Compute's
 * output and, when both a DEBE and a HABER total are present, appends their difference.
 */
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Solvedex.Application.Utilities.Queries
{
    /// <summary>
    /// Columnas de importe detectadas en un resultado y su total. Se calcula sobre el DataTable
    /// ya ejecutado.
    /// </summary>
    public static partial class QueryResultTotals
    {
        /// <summary>
        /// A keyword counts only when nothing alphanumeric touches it on either side, so
        /// "T.IMPORTE" and "imp_usd" match while "IMPUESTO" does not.
        /// </summary>
        [GeneratedRegex(@"(^|[^A-Z0-9])(DEBE|HABER|DEBED|HABERD|DEBES|HABERS|IMPORTE|IMP|MONTO|SALDO|TOTAL|IGV|BASE|VALOR|PRECIO|COSTO|NETO|ABONO|CARGO|INAFECTO|EXONERADO|ISC|DETRACCION|RETENCION|PERCEPCION)([^A-Z0-9]|$)", RegexOptions.IgnoreCase)]
        private static partial Regex MoneyHeader();

        /// <summary>Indica si el encabezado corresponde a una columna de importe.</summary>
        public static bool IsMoneyHeader(string header)
        {
            return !string.IsNullOrWhiteSpace(header) && MoneyHeader().IsMatch(header);
        }

        public static bool IsNumeric(object value)
        {
            return value is decimal or double or float or byte or short or int or long or sbyte or ushort or uint or ulong;
        }

        public static IReadOnlyList<ColumnTotal> Compute(DataTable table)
        {
            var totals = new List<ColumnTotal>();
            for (int column = 0; column < table.Columns.Count; column++)
            {
                // The Caption wins whenever it is non-empty, so both the pattern test and the
                // reported header use it.
                var header = string.IsNullOrEmpty(table.Columns[column].Caption)
                    ? table.Columns[column].ColumnName
                    : table.Columns[column].Caption;
                // Both tests must pass: a money-named text column is skipped, and so is a numeric
                // column with a plain name.
                if ((table.Columns[column].DataType == typeof(decimal) || table.Columns[column].DataType == typeof(double)
                    || table.Columns[column].DataType == typeof(float) || table.Columns[column].DataType == typeof(int)
                    || table.Columns[column].DataType == typeof(long) || table.Columns[column].DataType == typeof(short))
                    && IsMoneyHeader(header))
                {
                    decimal total = 0;
                    foreach (DataRow row in table.Rows)
                    {
                        // DBNull and other non-numeric cells are skipped, so a column that is all
                        // null still appears, with total 0.
                        if (IsNumeric(row[column]))
                        {
                            total += Convert.ToDecimal(row[column], CultureInfo.InvariantCulture);
                        }
                    }
                    totals.Add(new ColumnTotal(column, header, total));
                }
            }
            return totals;
        }

        public sealed record ColumnTotal(int Index, string Header, decimal Total);

        public static string Describe(IReadOnlyList<ColumnTotal> totals)
        {
            // With no totals there is no "Totales:" prefix, just an empty string.
            if (totals.Count == 0)
            {
                return string.Empty;
            }
            var parts = totals.Select(t => $"{t.Header} {t.Total.ToString("N2", CultureInfo.InvariantCulture)}").ToList();
            // Only the first exact DEBE and the first exact HABER are paired.
            var debe = totals.FirstOrDefault(t => IsExactName(t.Header, "DEBE"));
            var haber = totals.FirstOrDefault(t => IsExactName(t.Header, "HABER"));
            if (debe is not null && haber is not null)
            {
                parts.Add($"Saldo (DEBE − HABER) {(debe.Total - haber.Total).ToString("N2", CultureInfo.InvariantCulture)}");
            }
            return "Totales: " + string.Join(" · ", parts);
        }

        private static bool IsExactName(string header, string name)
        {
            // Only the text after the last space or dot is compared: "T.DEBE" gives DEBE, but
            // "DEBE USD" gives USD and fails.
            return string.Equals(header.Split(' ', '.').Last(), name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
