namespace Solvedex.Application.Banking;

/// <summary>
/// Cruce entre los movimientos del banco y las líneas de vouchers de FENRINO.
///
/// Primero se cruza por número de operación (forma entera comparable), con fecha cercana y
/// admitiendo lotes parciales; después, para los movimientos que quedan, por importe idéntico
/// en el mismo día. El resultado es solo una propuesta: no modifica ningún movimiento.
/// </summary>
public static class BankFenrinoMatcher
{
    // Longitud mínima de un número de operación para usarlo como clave de cruce: números más
    // cortos se repiten demasiado y fabricarían cruces falsos.
    private const int MinOperationKeyLength = 3;

    /// <summary>
    /// Amounts within one cent of each other count as equal, both for the exact match and for the
    /// cap on a partial batch.
    /// </summary>
    private const decimal Tolerance = 0.01m;

    public static Dictionary<Guid, FenrinoMatch> Match(
        IReadOnlyList<BankTransactionDto> movements,
        IReadOnlyList<FenrinoVoucherRawRow> lines)
    {
        var result = new Dictionary<Guid, FenrinoMatch>();
        // Rows are tracked by reference, so two identical rows stay distinct, and a line consumed
        // by one movement is never offered to another in either pass.
        var used = new HashSet<FenrinoVoucherRawRow>(ReferenceEqualityComparer.Instance);

        // Índice de las líneas FENRINO por número de operación.
        var byOperation = lines
            .Where(l => OperationKey(l.Numero) is { Length: >= MinOperationKeyLength })
            .GroupBy(l => OperationKey(l.Numero)!)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

        // Pase 1: cruce EXACTO POR NÚMERO DE OPERACIÓN (incluye parciales: mismo nº, importe menor).
        foreach (var movement in movements)
        {
            // A reference such as "00012" reduces to "12", which is shorter than three digits and
            // so is never looked up.
            var key = OperationKey(movement.Reference);
            if (key is null || key.Length < MinOperationKeyLength || !byOperation.TryGetValue(key, out var candidates))
            {
                continue;
            }

            // A movement with credit above zero counts as income and is compared against Debe;
            // otherwise its debit is compared against Haber.
            var (amount, isIncome) = AmountOf(movement);
            // A movement with no positive amount cannot be matched and is left out of both passes.
            if (amount <= 0)
            {
                continue;
            }

            // Igual debe cuadrar en la FECHA del lote FENRINO: un mismo número de operación
            // puede repetirse en el tiempo y no es prueba de identidad. La tolerancia de 7 días
            // da margen al desfase banco↔contabilidad; fuera de ahí no se sugiere nada.
            var sameDay = candidates
                .Where(l => !used.Contains(l) && Side(l, isIncome) > 0 && NearDate(l.Fecha, movement.TransactionDate, days: 7))
                .OrderBy(l => DayDistance(l.Fecha, movement.TransactionDate))
                .ToList();

            if (sameDay.Count == 0)
            {
                continue;
            }

            // ¿El lote completo cuadra contra el movimiento?
            var exact = sameDay.FirstOrDefault(l => Math.Abs(Side(l, isIncome) - amount) <= Tolerance);
            // Candidates are sorted nearest date first, so the nearest line that alone matches the
            // amount wins over any grouping.
            List<FenrinoVoucherRawRow> group;
            if (exact is not null)
            {
                group = [exact];
            }
            else
            {
                // Parcial: se toman las líneas hasta donde quepa el movimiento, sin pasarse.
                group = [];
                // Greedy fill in date order: a line that would overshoot is skipped, but later
                // smaller lines can still fit. With a movement of 100 and lines of 60, 50 and 30,
                // the lines 60 and 30 are taken, giving 90, which is Partial.
                var remaining = 0m;
                foreach (var l in sameDay)
                {
                    var side = Side(l, isIncome);
                    if (remaining + side > amount + Tolerance)
                    {
                        continue;
                    }

                    group.Add(l);
                    remaining += side;
                }

                // Every candidate alone exceeds the movement, so no batch is proposed.
                if (group.Count == 0)
                {
                    continue;
                }
            }

            foreach (var g in group)
            {
                used.Add(g);
            }

            // The match is Full when the sum is within a cent of the movement, even if it took
            // several lines; otherwise it is Partial.
            var groupAmount = group.Sum(l => Side(l, isIncome));
            result[movement.Id] = new FenrinoMatch(
                Math.Abs(groupAmount - amount) <= Tolerance ? FenrinoMatchKind.Full : FenrinoMatchKind.Partial,
                groupAmount,
                Vouchers(group),
                true,
                MescOf(group), // la clase se toma de la primera línea del grupo que la trae
                group.All(l => l.Fecha?.Date == movement.TransactionDate.Date)
            );
        }

        // Pase 2: cruce POR IMPORTE, solo para los movimientos que no cruzaron por número.
        // Requiere importe idéntico y la misma fecha; si el movimiento y la línea traen ambos
        // número de operación, además deben coincidir. Se toma la primera línea que cumpla.
        foreach (var movement in movements)
        {
            // The second pass runs only after the first has finished, so matches by number take
            // priority and have already consumed their lines.
            if (result.ContainsKey(movement.Id))
            {
                continue;
            }

            var (amount, isIncome) = AmountOf(movement);
            if (amount <= 0)
            {
                continue;
            }

            var movementKey = OperationKey(movement.Reference);

            // A row whose key is missing or too short is not treated as a conflict; only two
            // usable keys that differ rule out the match.
            bool KeyAllows(FenrinoVoucherRawRow row)
            {
                if (movementKey is null)
                {
                    return true;
                }

                var rowKey = OperationKey(row.Numero);
                return rowKey is null || rowKey.Length < MinOperationKeyLength || rowKey == movementKey;
            }

            // Candidates are tried in input order with no ranking, so the order of the lines
            // decides which of several equal candidates is taken.
            var line = lines.FirstOrDefault(l =>
                !used.Contains(l)
                && Math.Abs(Side(l, isIncome) - amount) <= Tolerance
                && l.Fecha?.Date == movement.TransactionDate.Date
                && KeyAllows(l));

            if (line is null)
            {
                continue;
            }

            used.Add(line);
            result[movement.Id] = new FenrinoMatch(
                FenrinoMatchKind.Full,
                Side(line, isIncome),
                Vouchers([line]),
                false,
                line.Mesc,
                true
            );
        }

        return result;
    }

    private static string MescOf(System.Collections.Generic.IEnumerable<FenrinoVoucherRawRow> lines)
    {
        return lines.Select(l => l.Mesc).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;
    }

    /// <summary>Reducción canónica de un número de operación a su forma entera comparable
    /// (ignora serie, puntos y ceros a la izquierda). Así un «N°Vou» 242 casa con un
    /// «No.Operacion» 000000000242 del banco.</summary>
    public static string? OperationKey(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Only the digits are kept, then leading zeros are removed: "F001-000242" gives "242". A
        // value of all zeros gives null.
        var digits = new string(value.Where(char.IsDigit).ToArray()).TrimStart('0');
        return digits.Length > 0 ? digits : null;
    }

    private static (decimal Amount, bool IsIncome) AmountOf(BankTransactionDto m)
    {
        return m.Credit > 0 ? (m.Credit, true) : (m.Debit, false);
    }

    /// <summary>Lado del lote que corresponde al movimiento: entrada del banco = DEB FENRINO.</summary>
    private static decimal Side(FenrinoVoucherRawRow l, bool isIncome)
    {
        return isIncome ? l.Debe : l.Haber;
    }

    /// <summary>El lote puede traer la fecha del banco o la contable: se tolera el desfase
    /// indicado en días. Una línea sin fecha se considera cercana.</summary>
    private static bool NearDate(DateTime? lineDate, DateTime movementDate, int days)
    {
        return lineDate is null || Math.Abs((lineDate.Value.Date - movementDate.Date).TotalDays) <= days;
    }

    private static double DayDistance(DateTime? lineDate, DateTime movementDate)
    {
        // A line with no date sorts after any dated line within the seven-day window.
        return lineDate is null ? 999 : Math.Abs((lineDate.Value.Date - movementDate.Date).TotalDays);
    }

    private static IReadOnlyList<string> Vouchers(IEnumerable<FenrinoVoucherRawRow> lines)
    {
        // The voucher is built as "Mesv-T-Vou" with dashes trimmed at the ends when parts are
        // empty; Distinct collapses lines of the same voucher.
        return lines
            .Select(l => $"{l.Mesv}-{l.T}-{l.Vou}".Trim('-'))
            .Distinct()
            .ToList();
    }
}
